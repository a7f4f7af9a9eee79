/*
 * Stand-in for the maker's libfmmedia (not the maker's code): what its parts share. Each part
 * (fmjpeg.c, fmvpx.c, fmaom.c, fmopus.c, fmdesktop.c, fmcodecs.c) does the work through a Debian
 * library.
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

#endif
