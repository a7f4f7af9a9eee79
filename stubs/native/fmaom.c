/*
 * Stand-in for the maker's libfmmedia (not the maker's code): the AV1 functions that
 * FMAOMCorePlatformCommon calls, done by libaom. Real-time usage, one pass and no lag: each encode
 * gives the frame just handed in. 4:4:4 goes as profile 1; gray frames are sent as 4:2:0 with
 * neutral chroma. Decoded frames come out as 8-bit planar YUV even where libaom hands back 16-bit
 * samples.
 */
#include <stdlib.h>
#include <aom/aom_decoder.h>
#include <aom/aom_encoder.h>
#include <aom/aomcx.h>
#include <aom/aomdx.h>
#include "fmmedia.h"

typedef struct
{
    int width, height, fps, kbps, subsampling, keyframeInterval, cpuUsed, passes, threads;
    int opened;
    long long lastPts;
    aom_codec_ctx_t codec;
    aom_image_t image;
    fm_log_buffer log;
} fmaom_encoder;

typedef struct
{
    int width, height, threads, subsample;
    int opened;
    aom_codec_ctx_t codec;
    fm_log_buffer log;
} fmaom_decoder;

void *fmaom_encoder_create(int width, int height, int fps, int kbps, int subsampling, int maxKeyframeInterval, int cpuUsed, int passes, int threads)
{
    fmaom_encoder *e = calloc(1, sizeof(fmaom_encoder));
    *e = (fmaom_encoder){ width, height, fps, kbps, subsampling, maxKeyframeInterval, cpuUsed, passes, threads, .lastPts = -1 };
    return e;
}

int fmaom_encoder_setLogBuffer(fmaom_encoder *e, char *logPtr, int logSize)
{
    fm_log_set(&e->log, logPtr, logSize);
    return 0;
}

int fmaom_encoder_open(fmaom_encoder *e)
{
    aom_codec_iface_t *iface = aom_codec_av1_cx();
    aom_codec_enc_cfg_t cfg;
    aom_codec_err_t err = aom_codec_enc_config_default(iface, &cfg, AOM_USAGE_REALTIME);
    int i444 = e->subsampling == 0;
    if (err == AOM_CODEC_OK && !i444 && e->subsampling != 2 && e->subsampling != 3)
        err = AOM_CODEC_INCAPABLE;
    if (err == AOM_CODEC_OK)
    {
        cfg.g_w = (unsigned)e->width;
        cfg.g_h = (unsigned)e->height;
        cfg.g_timebase = (aom_rational_t){ 1, 1000 };
        cfg.g_threads = (unsigned)e->threads;
        cfg.g_profile = i444 ? 1 : 0;
        cfg.g_pass = AOM_RC_ONE_PASS;
        cfg.g_lag_in_frames = 0;
        cfg.rc_end_usage = AOM_CBR;
        cfg.rc_target_bitrate = (unsigned)e->kbps;
        cfg.kf_mode = AOM_KF_AUTO;
        cfg.kf_min_dist = 0;
        cfg.kf_max_dist = (unsigned)e->keyframeInterval;
        err = aom_codec_enc_init(&e->codec, iface, &cfg, 0);
    }
    if (err == AOM_CODEC_OK)
    {
        aom_codec_control(&e->codec, AOME_SET_CPUUSED, e->cpuUsed < 0 ? 0 : e->cpuUsed > 10 ? 10 : e->cpuUsed);
        aom_img_alloc(&e->image, i444 ? AOM_IMG_FMT_I444 : AOM_IMG_FMT_I420, (unsigned)e->width, (unsigned)e->height, 1);
        e->opened = 1;
    }
    fm_log(&e->log, "%s encoder %dx%d, %d kbps, keyframes every %d: %s\n", aom_codec_iface_name(iface), e->width, e->height, e->kbps, e->keyframeInterval, aom_codec_err_to_string(err));
    return err;
}

void fmaom_encoder_close(fmaom_encoder *e)
{
    if (!e)
        return;
    if (e->opened)
    {
        aom_codec_destroy(&e->codec);
        aom_img_free(&e->image);
    }
    free(e);
}

/* One planar frame in, its temporal unit out; out holds the input's bytes, less the 4 that the
 * caller appends. */
size_t fmaom_encoder_encode(fmaom_encoder *e, const unsigned char *yuv, int width, int height, float timestamp, unsigned char *out)
{
    if (!e || !e->opened || width != e->width || height != e->height)
        return 0;
    fm_unpack_planes(yuv, width, height, e->subsampling, e->image.planes, e->image.stride);
    if (aom_codec_encode(&e->codec, &e->image, fm_next_pts(timestamp, &e->lastPts), 1, 0) != AOM_CODEC_OK)
    {
        fm_log(&e->log, "encode: %s\n", aom_codec_error(&e->codec));
        return 0;
    }
    size_t capacity = (size_t)fm_planar_size(width, height, e->subsampling) - 4, written = 0;
    int fits = 1;
    aom_codec_iter_t iter = NULL;
    const aom_codec_cx_pkt_t *packet;
    while ((packet = aom_codec_get_cx_data(&e->codec, &iter)))
        if (packet->kind == AOM_CODEC_CX_FRAME_PKT)
            fm_append_packet(out, capacity, &written, &fits, packet->data.frame.buf, packet->data.frame.sz);
    return fits ? written : 0;
}

void *fmaom_decoder_create(int width, int height, int threads)
{
    fmaom_decoder *d = calloc(1, sizeof(fmaom_decoder));
    *d = (fmaom_decoder){ width, height, threads };
    return d;
}

int fmaom_decoder_setLogBuffer(fmaom_decoder *d, char *logPtr, int logSize)
{
    fm_log_set(&d->log, logPtr, logSize);
    return 0;
}

int fmaom_decoder_open(fmaom_decoder *d)
{
    aom_codec_iface_t *iface = aom_codec_av1_dx();
    aom_codec_dec_cfg_t cfg = { (unsigned)d->threads, (unsigned)d->width, (unsigned)d->height, 1 };
    aom_codec_err_t err = aom_codec_dec_init(&d->codec, iface, &cfg, 0);
    d->opened = err == AOM_CODEC_OK;
    fm_log(&d->log, "%s decoder: %s\n", aom_codec_iface_name(iface), aom_codec_err_to_string(err));
    return err;
}

void fmaom_decoder_close(fmaom_decoder *d)
{
    if (!d)
        return;
    if (d->opened)
        aom_codec_destroy(&d->codec);
    free(d);
}

/* A temporal unit to planar 8-bit YUV; gives the bytes written, or 0. */
int fmaom_decoder_decode(fmaom_decoder *d, const unsigned char *data, int size, unsigned char *yuv, int yuvSize)
{
    if (!d || !d->opened || size <= 0)
        return 0;
    if (aom_codec_decode(&d->codec, data, (size_t)size, NULL) != AOM_CODEC_OK)
    {
        fm_log(&d->log, "decode: %s\n", aom_codec_error(&d->codec));
        return 0;
    }
    aom_codec_iter_t iter = NULL;
    aom_image_t *image = aom_codec_get_frame(&d->codec, &iter);
    if (!image)
        return 0;
    aom_img_fmt_t format = image->fmt & ~AOM_IMG_FMT_HIGHBITDEPTH;
    int subsample = format == AOM_IMG_FMT_I444 ? 0 : format == AOM_IMG_FMT_I420 ? 2 : -1;
    int highBitDepth = (image->fmt & AOM_IMG_FMT_HIGHBITDEPTH) != 0;
    long written = fm_pack_planes(image->planes, image->stride, (int)image->d_w, (int)image->d_h, subsample,
                                  highBitDepth ? 2 : 1, highBitDepth ? (int)image->bit_depth - 8 : 0, yuv, yuvSize);
    if (written)
    {
        d->width = (int)image->d_w;
        d->height = (int)image->d_h;
        d->subsample = subsample;
    }
    return (int)written;
}

int fmaom_decoder_getWidth(fmaom_decoder *d) { return d->width; }
int fmaom_decoder_getHeight(fmaom_decoder *d) { return d->height; }
int fmaom_decoder_getSubsample(fmaom_decoder *d) { return d->subsample; }
