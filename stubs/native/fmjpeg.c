/*
 * Stand-in for the maker's libfmmedia (not the maker's code): the JPEG functions that
 * FMJPEGCore and FMJPEGCorePlatformCommon call, done by libturbojpeg. TurboJPEG 2.1 has no
 * switch for optimised Huffman tables, so enableOptimize is accepted and has no effect.
 */
#include <stdlib.h>
#include <malloc.h>
#include <turbojpeg.h>
#include "fmmedia.h"

typedef struct
{
    tjhandle tj;
    int width, height, subsample;
} fmjpeg;

/* Copies a JPEG made by TurboJPEG into the caller's buffer when it fits, and frees it. The call
 * has no size for out: it holds what the caller allocated (Marshal.AllocHGlobal, so malloc). */
static size_t fmjpeg_take(int failed, unsigned char *jpeg, unsigned long jpegSize, unsigned char *out)
{
    size_t written = 0;
    if (!failed && jpegSize <= malloc_usable_size(out))
    {
        memcpy(out, jpeg, jpegSize);
        written = jpegSize;
    }
    tjFree(jpeg);
    return written;
}

/* A texture's raw bytes (bottom row first) to JPEG; pixelFormat 0 RGBA32, 1 RGB24, 2 GRAY8. */
size_t fmjpeg_encode(const unsigned char *rgb, int width, int height, int pixelFormat, int quality, int subsamp, int enableOptimize, unsigned char *out)
{
    static const int formats[] = { TJPF_RGBA, TJPF_RGB, TJPF_GRAY };
    if (pixelFormat < 0 || pixelFormat > 2)
        return 0;
    if (pixelFormat == 2)
        subsamp = TJSAMP_GRAY; /* gray pixels make a gray JPEG */
    tjhandle tj = tjInitCompress();
    if (!tj)
        return 0;
    unsigned char *jpeg = NULL;
    unsigned long jpegSize = 0;
    int failed = tjCompress2(tj, rgb, width, 0, height, formats[pixelFormat], &jpeg, &jpegSize, subsamp, quality, TJFLAG_BOTTOMUP);
    tjDestroy(tj);
    return fmjpeg_take(failed, jpeg, jpegSize, out);
}

void *fmjpeg_encoder_create(void) { return calloc(1, sizeof(fmjpeg)); }

int fmjpeg_encoder_open(fmjpeg *encoder)
{
    if (!encoder)
        return -1;
    encoder->tj = tjInitCompress();
    return encoder->tj ? 0 : -1;
}

void fmjpeg_encoder_close(fmjpeg *encoder)
{
    if (!encoder)
        return;
    if (encoder->tj)
        tjDestroy(encoder->tj);
    free(encoder);
}

/* Planar YUV (rows tightly packed) to JPEG. */
size_t fmjpeg_encoder_encode(fmjpeg *encoder, const unsigned char *yuv, int width, int height, int quality, int subsamp, int enableOptimize, unsigned char *out)
{
    long yuvSize = fm_planar_size(width, height, subsamp);
    if (!encoder || !encoder->tj || yuvSize <= 0)
        return 0;
    unsigned char *jpeg = NULL;
    unsigned long jpegSize = 0;
    int failed = tjCompressFromYUV(encoder->tj, yuv, width, 1, height, subsamp, &jpeg, &jpegSize, quality, 0);
    return fmjpeg_take(failed, jpeg, jpegSize, out);
}

void *fmjpeg_decoder_create(void) { return calloc(1, sizeof(fmjpeg)); }

int fmjpeg_decoder_open(fmjpeg *decoder)
{
    if (!decoder)
        return -1;
    decoder->tj = tjInitDecompress();
    return decoder->tj ? 0 : -1;
}

void fmjpeg_decoder_close(fmjpeg *decoder) { fmjpeg_encoder_close(decoder); }

/* Reads the header, remembers its size and subsampling, and gives the planar size, or 0. */
size_t fmjpeg_decoder_getYUVSize(fmjpeg *decoder, const unsigned char *jpeg, int jpegSize)
{
    int width, height, subsamp, colorspace;
    if (!decoder || !decoder->tj || jpegSize <= 0 || tjDecompressHeader3(decoder->tj, jpeg, (unsigned long)jpegSize, &width, &height, &subsamp, &colorspace) != 0)
        return 0;
    decoder->width = width;
    decoder->height = height;
    decoder->subsample = subsamp;
    return tjBufSizeYUV2(width, 1, height, subsamp);
}

int fmjpeg_decoder_getWidth(fmjpeg *decoder) { return decoder->width; }
int fmjpeg_decoder_getHeight(fmjpeg *decoder) { return decoder->height; }
int fmjpeg_decoder_getSubsample(fmjpeg *decoder) { return decoder->subsample; }

/* JPEG to planar YUV in the JPEG's own subsampling; gives the bytes written, or 0. */
size_t fmjpeg_decoder_decode(fmjpeg *decoder, const unsigned char *jpeg, size_t jpegSize, unsigned char *yuv, int yuvSize)
{
    size_t needed = fmjpeg_decoder_getYUVSize(decoder, jpeg, (int)jpegSize);
    if (needed == 0 || needed > (size_t)yuvSize)
        return 0;
    if (tjDecompressToYUV2(decoder->tj, jpeg, (unsigned long)jpegSize, yuv, decoder->width, 1, decoder->height, 0) != 0)
        return 0;
    return needed;
}
