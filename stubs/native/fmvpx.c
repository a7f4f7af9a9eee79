/*
 * Stand-in for the maker's libfmmedia (not the maker's code): the VP8/VP9 functions that
 * FMVPXCorePlatformCommon calls, done by libvpx. Real time, one pass and no lag: each encode
 * gives the frame just handed in. VP9 carries 4:4:4 (profile 1) as well as 4:2:0; gray frames
 * are sent as 4:2:0 with neutral chroma.
 */
#include <stdlib.h>
#include <vpx/vp8cx.h>
#include <vpx/vp8dx.h>
#include <vpx/vpx_decoder.h>
#include <vpx/vpx_encoder.h>
#include "fmmedia.h"

typedef struct
{
    int width, height, fps, kbps, subsampling, keyframeInterval, cpuUsed, passes, threads, version;
    int opened;
    long long lastPts;
    vpx_codec_ctx_t codec;
    vpx_image_t image;
    fm_log_buffer log;
} fmvpx_encoder;

typedef struct
{
    int width, height, threads, version, subsample;
    int opened;
    vpx_codec_ctx_t codec;
    fm_log_buffer log;
} fmvpx_decoder;

void *fmvpx_encoder_create(int width, int height, int fps, int kbps, int subsampling, int maxKeyframeInterval, int cpuUsed, int passes, int threads, int version)
{
    fmvpx_encoder *e = calloc(1, sizeof(fmvpx_encoder));
    *e = (fmvpx_encoder){ width, height, fps, kbps, subsampling, maxKeyframeInterval, cpuUsed, passes, threads, version, .lastPts = -1 };
    return e;
}

int fmvpx_encoder_setLogBuffer(fmvpx_encoder *e, char *logPtr, int logSize)
{
    fm_log_set(&e->log, logPtr, logSize);
    return 0;
}

int fmvpx_encoder_open(fmvpx_encoder *e)
{
    vpx_codec_iface_t *iface = e->version == 9 ? vpx_codec_vp9_cx() : vpx_codec_vp8_cx();
    vpx_codec_enc_cfg_t cfg;
    vpx_codec_err_t err = vpx_codec_enc_config_default(iface, &cfg, 0);
    int i444 = e->subsampling == 0;
    if (err == VPX_CODEC_OK && ((i444 && e->version != 9) || (!i444 && e->subsampling != 2 && e->subsampling != 3)))
        err = VPX_CODEC_INCAPABLE;
    if (err == VPX_CODEC_OK)
    {
        cfg.g_w = (unsigned)e->width;
        cfg.g_h = (unsigned)e->height;
        cfg.g_timebase = (vpx_rational_t){ 1, 1000 };
        cfg.g_threads = (unsigned)e->threads;
        cfg.g_profile = i444 ? 1 : 0;
        cfg.g_pass = VPX_RC_ONE_PASS;
        cfg.g_lag_in_frames = 0;
        cfg.rc_end_usage = VPX_CBR;
        cfg.rc_target_bitrate = (unsigned)e->kbps;
        cfg.kf_mode = VPX_KF_AUTO;
        cfg.kf_min_dist = 0;
        cfg.kf_max_dist = (unsigned)e->keyframeInterval;
        err = vpx_codec_enc_init(&e->codec, iface, &cfg, 0);
    }
    if (err == VPX_CODEC_OK)
    {
        int limit = e->version == 9 ? 9 : 16;
        int speed = e->cpuUsed < -limit ? -limit : e->cpuUsed > limit ? limit : e->cpuUsed;
        vpx_codec_control(&e->codec, VP8E_SET_CPUUSED, speed);
        vpx_img_alloc(&e->image, i444 ? VPX_IMG_FMT_I444 : VPX_IMG_FMT_I420, (unsigned)e->width, (unsigned)e->height, 1);
        e->opened = 1;
    }
    fm_log(&e->log, "%s encoder %dx%d, %d kbps, keyframes every %d: %s\n", vpx_codec_iface_name(iface), e->width, e->height, e->kbps, e->keyframeInterval, vpx_codec_err_to_string(err));
    return err;
}

void fmvpx_encoder_close(fmvpx_encoder *e)
{
    if (!e)
        return;
    if (e->opened)
    {
        vpx_codec_destroy(&e->codec);
        vpx_img_free(&e->image);
    }
    free(e);
}

/* One planar frame in, its compressed frame out; out holds the input's bytes, less the 4 that
 * the caller appends. */
size_t fmvpx_encoder_encode(fmvpx_encoder *e, const unsigned char *yuv, int width, int height, float timestamp, unsigned char *out)
{
    if (!e || !e->opened || width != e->width || height != e->height)
        return 0;
    fm_unpack_planes(yuv, width, height, e->subsampling, e->image.planes, e->image.stride);
    if (vpx_codec_encode(&e->codec, &e->image, fm_next_pts(timestamp, &e->lastPts), 1, 0, VPX_DL_REALTIME) != VPX_CODEC_OK)
    {
        fm_log(&e->log, "encode: %s\n", vpx_codec_error(&e->codec));
        return 0;
    }
    size_t capacity = (size_t)fm_planar_size(width, height, e->subsampling) - 4, written = 0;
    int fits = 1;
    vpx_codec_iter_t iter = NULL;
    const vpx_codec_cx_pkt_t *packet;
    while ((packet = vpx_codec_get_cx_data(&e->codec, &iter)))
        if (packet->kind == VPX_CODEC_CX_FRAME_PKT)
            fm_append_packet(out, capacity, &written, &fits, packet->data.frame.buf, packet->data.frame.sz);
    return fits ? written : 0;
}

void *fmvpx_decoder_create(int width, int height, int threads, int version)
{
    fmvpx_decoder *d = calloc(1, sizeof(fmvpx_decoder));
    *d = (fmvpx_decoder){ width, height, threads, version };
    return d;
}

int fmvpx_decoder_setLogBuffer(fmvpx_decoder *d, char *logPtr, int logSize)
{
    fm_log_set(&d->log, logPtr, logSize);
    return 0;
}

int fmvpx_decoder_open(fmvpx_decoder *d)
{
    vpx_codec_iface_t *iface = d->version == 9 ? vpx_codec_vp9_dx() : vpx_codec_vp8_dx();
    vpx_codec_dec_cfg_t cfg = { (unsigned)d->threads, (unsigned)d->width, (unsigned)d->height };
    vpx_codec_err_t err = vpx_codec_dec_init(&d->codec, iface, &cfg, 0);
    d->opened = err == VPX_CODEC_OK;
    fm_log(&d->log, "%s decoder: %s\n", vpx_codec_iface_name(iface), vpx_codec_err_to_string(err));
    return err;
}

void fmvpx_decoder_close(fmvpx_decoder *d)
{
    if (!d)
        return;
    if (d->opened)
        vpx_codec_destroy(&d->codec);
    free(d);
}

/* A compressed frame to planar 8-bit YUV; gives the bytes written, or 0. */
int fmvpx_decoder_decode(fmvpx_decoder *d, const unsigned char *data, int size, unsigned char *yuv, int yuvSize)
{
    if (!d || !d->opened || size <= 0)
        return 0;
    if (vpx_codec_decode(&d->codec, data, (unsigned)size, NULL, 0) != VPX_CODEC_OK)
    {
        fm_log(&d->log, "decode: %s\n", vpx_codec_error(&d->codec));
        return 0;
    }
    vpx_codec_iter_t iter = NULL;
    vpx_image_t *image = vpx_codec_get_frame(&d->codec, &iter);
    if (!image)
        return 0;
    vpx_img_fmt_t format = image->fmt & ~VPX_IMG_FMT_HIGHBITDEPTH;
    int subsample = format == VPX_IMG_FMT_I444 ? 0 : format == VPX_IMG_FMT_I420 ? 2 : -1;
    int highBitDepth = (image->fmt & VPX_IMG_FMT_HIGHBITDEPTH) != 0;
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

int fmvpx_decoder_getWidth(fmvpx_decoder *d) { return d->width; }
int fmvpx_decoder_getHeight(fmvpx_decoder *d) { return d->height; }
int fmvpx_decoder_getSubsample(fmvpx_decoder *d) { return d->subsample; }
