/*
 * Stand-in for the maker's libfmmedia (not the maker's code): the Opus functions that
 * FMOPUSCorePlatformCommon calls, done by libopus. 16-bit samples go through the int16 calls and
 * 32-bit samples through the float ones.
 */
#include <stdlib.h>
#include <opus/opus.h>

typedef struct
{
    OpusEncoder *encoder;
    int maxPacketSize;
} fmopus_encoder;

typedef struct
{
    OpusDecoder *decoder;
} fmopus_decoder;

void *fmopus_encoder_create(void) { return calloc(1, sizeof(fmopus_encoder)); }

/* application is Opus's own: 0x800 VoIP, 0x801 audio, 0x803 restricted low delay. */
int fmopus_encoder_open(fmopus_encoder *e, int Fs, int channels, int application, int maxPacketSize)
{
    int err;
    e->encoder = opus_encoder_create(Fs, channels, application, &err);
    e->maxPacketSize = maxPacketSize;
    return err;
}

void fmopus_encoder_close(fmopus_encoder *e)
{
    if (!e)
        return;
    if (e->encoder)
        opus_encoder_destroy(e->encoder);
    free(e);
}

/* One frame of samplesPerChannel samples to a packet of at most the maximum packet size (and no
 * more than the PCM's bytes, which out holds); gives the packet's bytes, or an Opus error. */
int fmopus_encoder_encode(fmopus_encoder *e, const void *pcm, int pcmBytes, unsigned char *out, int samplesPerChannel, int bitDepth)
{
    if (!e || !e->encoder)
        return OPUS_INVALID_STATE;
    int maxBytes = e->maxPacketSize < pcmBytes ? e->maxPacketSize : pcmBytes;
    if (bitDepth == 32)
        return opus_encode_float(e->encoder, pcm, samplesPerChannel, out, maxBytes);
    return opus_encode(e->encoder, pcm, samplesPerChannel, out, maxBytes);
}

void *fmopus_decoder_create(void) { return calloc(1, sizeof(fmopus_decoder)); }

int fmopus_decoder_open(fmopus_decoder *d, int Fs, int channels)
{
    int err;
    d->decoder = opus_decoder_create(Fs, channels, &err);
    return err;
}

void fmopus_decoder_close(fmopus_decoder *d)
{
    if (!d)
        return;
    if (d->decoder)
        opus_decoder_destroy(d->decoder);
    free(d);
}

/* A packet to at most samplesPerChannel samples a channel; gives the samples a channel, or an
 * Opus error. */
int fmopus_decoder_decode(fmopus_decoder *d, const unsigned char *opus, int opusSize, void *pcm, int samplesPerChannel, int bitDepth)
{
    if (!d || !d->decoder)
        return OPUS_INVALID_STATE;
    if (bitDepth == 32)
        return opus_decode_float(d->decoder, opus, opusSize, pcm, samplesPerChannel, 0);
    return opus_decode(d->decoder, opus, opusSize, pcm, samplesPerChannel, 0);
}
