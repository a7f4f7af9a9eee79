/*
 * Stand-in for the maker's libfmmedia (not the maker's code): what its parts share. Each part
 * (fmjpeg.c, fmvpx.c, fmaom.c, fmopus.c, fmdesktop.c, fmcodecs.c) does the work through a Debian
 * library. Planar YUV is top row first, rows tightly packed: Y, then U, then V.
 */
#ifndef FMMEDIA_H
#define FMMEDIA_H

#include <stdarg.h>
#include <stdio.h>
#include <string.h>

/* A caller's log buffer: text is appended, NUL-terminated, never past size bytes. */
typedef struct
{
    char *text;
    int size;
} fm_log_buffer;

static inline void fm_log_set(fm_log_buffer *log, char *text, int size)
{
    log->text = text;
    log->size = size;
    if (text && size > 0)
        memset(text, 0, (size_t)size);
}

static inline void fm_log(fm_log_buffer *log, const char *format, ...)
{
    if (!log->text || log->size <= 0)
        return;
    size_t used = strnlen(log->text, (size_t)log->size - 1);
    va_list args;
    va_start(args, format);
    vsnprintf(log->text + used, (size_t)log->size - used, format, args);
    va_end(args);
}

/* Bytes of a planar 8-bit frame: subsampling 0 = 4:4:4, 2 = 4:2:0, 3 = gray; -1 for others. */
static inline long fm_planar_size(int width, int height, int subsampling)
{
    long luma = (long)width * height;
    switch (subsampling)
    {
    case 0: return luma * 3;
    case 2: return luma + 2L * (width / 2) * (height / 2);
    case 3: return luma;
    default: return -1;
    }
}

/* Chroma plane size of a subsampling; gray has none. */
static inline void fm_chroma_size(int width, int height, int subsampling, int *chromaWidth, int *chromaHeight)
{
    *chromaWidth = subsampling == 0 ? width : subsampling == 2 ? width / 2 : 0;
    *chromaHeight = subsampling == 0 ? height : subsampling == 2 ? height / 2 : 0;
}

/* Planar input (rows tightly packed) into a codec image's planes (4:4:4 or 4:2:0); gray input
 * gets neutral 4:2:0 chroma. */
static inline void fm_unpack_planes(const unsigned char *in, int width, int height, int subsampling, unsigned char *const *planes, const int *strides)
{
    int chromaWidth, chromaHeight;
    for (int y = 0; y < height; y++, in += width)
        memcpy(planes[0] + (long)y * strides[0], in, (size_t)width);
    fm_chroma_size(width, height, subsampling == 3 ? 2 : subsampling, &chromaWidth, &chromaHeight);
    for (int p = 1; p < 3; p++)
        for (int y = 0; y < chromaHeight; y++)
        {
            unsigned char *row = planes[p] + (long)y * strides[p];
            if (subsampling == 3)
                memset(row, 128, (size_t)chromaWidth);
            else
            {
                memcpy(row, in, (size_t)chromaWidth);
                in += chromaWidth;
            }
        }
}

/* A decoded image's planes into planar output, 8 bits a sample: 16-bit samples are shifted down
 * by shift bits. Gives the bytes written, or 0 when they would not fit. */
static inline long fm_pack_planes(unsigned char *const *planes, const int *strides, int width, int height, int subsampling, int sampleBytes, int shift, unsigned char *out, long capacity)
{
    long size = fm_planar_size(width, height, subsampling);
    if (size <= 0 || size > capacity)
        return 0;
    int chromaWidth, chromaHeight;
    fm_chroma_size(width, height, subsampling, &chromaWidth, &chromaHeight);
    for (int p = 0; p < 3; p++)
    {
        int planeWidth = p ? chromaWidth : width, planeHeight = p ? chromaHeight : height;
        for (int y = 0; y < planeHeight; y++, out += planeWidth)
        {
            const unsigned char *row = planes[p] + (long)y * strides[p];
            if (sampleBytes == 1)
                memcpy(out, row, (size_t)planeWidth);
            else
                for (int x = 0; x < planeWidth; x++)
                    out[x] = (unsigned char)(((const unsigned short *)row)[x] >> shift);
        }
    }
    return size;
}

/* Appends one compressed packet to out when it fits in capacity; otherwise marks the frame as not
 * fitting, so that the encode gives 0. */
static inline void fm_append_packet(unsigned char *out, size_t capacity, size_t *written, int *fits, const void *packet, size_t size)
{
    if (*written + size > capacity)
        *fits = 0;
    else
    {
        memcpy(out + *written, packet, size);
        *written += size;
    }
}

/* The next timestamp in milliseconds: codecs want them rising, and two frames may share one. */
static inline long long fm_next_pts(float seconds, long long *last)
{
    long long pts = (long long)(seconds * 1000.0f + 0.5f);
    if (pts <= *last)
        pts = *last + 1;
    return *last = pts;
}

#endif
