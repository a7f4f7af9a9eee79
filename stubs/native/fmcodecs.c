/*
 * Stand-in for the maker's libfmmedia (not the maker's code): the codec list that FMMediaCore
 * asks Media Foundation for on Windows. It lists the codecs that this libfmmedia itself carries,
 * one a line in FMMediaCore's words, with names taken from the libraries. They are synchronous
 * software transforms, so a query without the synchronous flag (the hardware flag alone) lists
 * none; no hardware is claimed.
 */
#include <aom/aom_codec.h>
#include <aom/aomcx.h>
#include <aom/aomdx.h>
#include <opus/opus.h>
#include <vpx/vp8cx.h>
#include <vpx/vp8dx.h>
#include <vpx/vpx_codec.h>
#include "fmmedia.h"

/* Media Foundation's categories and the synchronous-transform flag, as FMMediaCore numbers them. */
enum { AUDIO_DECODER = 1, AUDIO_ENCODER = 3, VIDEO_DECODER = 7, VIDEO_ENCODER = 10 };
enum { MFT_ENUM_FLAG_SYNCMFT = 1 };

/* Appends the codecs of one category to out (NUL-terminated, at most size bytes); gives their count. */
static int fmcodecs_list(int category, char *out, int size)
{
    const char *names[3] = { 0 };
    const char *kind = "";
    switch (category)
    {
    case VIDEO_ENCODER:
        names[0] = vpx_codec_iface_name(vpx_codec_vp8_cx());
        names[1] = vpx_codec_iface_name(vpx_codec_vp9_cx());
        names[2] = aom_codec_iface_name(aom_codec_av1_cx());
        kind = "video encoder";
        break;
    case VIDEO_DECODER:
        names[0] = vpx_codec_iface_name(vpx_codec_vp8_dx());
        names[1] = vpx_codec_iface_name(vpx_codec_vp9_dx());
        names[2] = aom_codec_iface_name(aom_codec_av1_dx());
        kind = "video decoder";
        break;
    case AUDIO_ENCODER:
        names[0] = opus_get_version_string();
        kind = "audio encoder";
        break;
    case AUDIO_DECODER:
        names[0] = opus_get_version_string();
        kind = "audio decoder";
        break;
    }
    fm_log_buffer text = { out, size };
    int count = 0;
    for (; count < 3 && names[count]; count++)
        fm_log(&text, "%s | %s\n", names[count], kind);
    return count;
}

/* The callers read the whole buffer as text, so what follows the list is zeroed. */
int fmcoretoolsmf_getCodecs(int mftCategory, int mftFlag, char *outputPtr)
{
    memset(outputPtr, 0, 8192);
    return (mftFlag & MFT_ENUM_FLAG_SYNCMFT) ? fmcodecs_list(mftCategory, outputPtr, 8192) : 0;
}

int fmcoretoolsmf_getAllCodecs(char *outputPtr, size_t maxOutputSize)
{
    static const int categories[] = { VIDEO_ENCODER, VIDEO_DECODER, AUDIO_ENCODER, AUDIO_DECODER };
    memset(outputPtr, 0, maxOutputSize);
    int count = 0;
    for (int i = 0; i < 4; i++)
        count += fmcodecs_list(categories[i], outputPtr, (int)maxOutputSize);
    return count;
}
