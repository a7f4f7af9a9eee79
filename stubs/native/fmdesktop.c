/*
 * Stand-in for the maker's libfmmedia (not the maker's code): the X11 desktop capture functions
 * that FMDesktopCorePlatformLinux calls, done by libX11 and libXfixes. The display is $DISPLAY
 * and a display index picks one of its X screens. Frames are BGRA, 4 bytes a pixel, top row
 * first, with the cursor drawn in when the reader was created with it.
 */
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/Xfixes.h>
#include "fmmedia.h"

typedef struct
{
    int displayIndex, showCursor;
    Display *display;
    int screen, width, height, dpiX, dpiY, cursorX, cursorY;
    fm_log_buffer log;
} fmdesktop_reader;

int fmdesktopx11_reader_getDisplayCount(void)
{
    Display *display = XOpenDisplay(NULL);
    if (!display)
        return 0;
    int count = ScreenCount(display);
    XCloseDisplay(display);
    return count;
}

void *fmdesktopx11_reader_create(int displayIndex, int showCursor)
{
    fmdesktop_reader *r = calloc(1, sizeof(fmdesktop_reader));
    r->displayIndex = displayIndex;
    r->showCursor = showCursor;
    return r;
}

int fmdesktopx11_reader_setLogBuffer(fmdesktop_reader *r, char *logPtr, int logSize)
{
    fm_log_set(&r->log, logPtr, logSize);
    return 0;
}

int fmdesktopx11_reader_open(fmdesktop_reader *r)
{
    r->display = XOpenDisplay(NULL);
    if (!r->display)
    {
        fm_log(&r->log, "no X display at DISPLAY=%s\n", getenv("DISPLAY") ? getenv("DISPLAY") : "");
        return -1;
    }
    r->screen = r->displayIndex >= 0 && r->displayIndex < ScreenCount(r->display) ? r->displayIndex : DefaultScreen(r->display);
    r->width = DisplayWidth(r->display, r->screen);
    r->height = DisplayHeight(r->display, r->screen);
    int widthMM = DisplayWidthMM(r->display, r->screen), heightMM = DisplayHeightMM(r->display, r->screen);
    r->dpiX = widthMM > 0 ? (int)(r->width * 25.4 / widthMM + 0.5) : 96;
    r->dpiY = heightMM > 0 ? (int)(r->height * 25.4 / heightMM + 0.5) : 96;
    int eventBase, errorBase;
    if (r->showCursor && !XFixesQueryExtension(r->display, &eventBase, &errorBase))
    {
        fm_log(&r->log, "XFixes is missing: frames come without the cursor\n");
        r->showCursor = 0;
    }
    fm_log(&r->log, "X screen %d of %s: %dx%d\n", r->screen, DisplayString(r->display), r->width, r->height);
    return 0;
}

void fmdesktopx11_reader_close(fmdesktop_reader *r)
{
    if (!r)
        return;
    if (r->display)
        XCloseDisplay(r->display);
    free(r);
}

int fmdesktopx11_reader_getFrameOriginX(fmdesktop_reader *r) { return 0; }
int fmdesktopx11_reader_getFrameOriginY(fmdesktop_reader *r) { return 0; }
int fmdesktopx11_reader_getFrameWidth(fmdesktop_reader *r) { return r->width; }
int fmdesktopx11_reader_getFrameHeight(fmdesktop_reader *r) { return r->height; }
int fmdesktopx11_reader_getMonitorDPIX(fmdesktop_reader *r) { return r->dpiX; }
int fmdesktopx11_reader_getMonitorDPIY(fmdesktop_reader *r) { return r->dpiY; }
int fmdesktopx11_reader_getFrameStride(fmdesktop_reader *r) { return r->width * 4; }
/* Unity's TextureFormat.BGRA32. */
int fmdesktopx11_reader_getFrameColorFormat(fmdesktop_reader *r) { return 14; }
int fmdesktopx11_reader_getCursorPositionX(fmdesktop_reader *r) { return r->cursorX; }
int fmdesktopx11_reader_getCursorPositionY(fmdesktop_reader *r) { return r->cursorY; }

/* Blends the cursor image (premultiplied ARGB) over the frame at its hot spot. */
static void fmdesktop_draw_cursor(fmdesktop_reader *r, unsigned char *frame)
{
    XFixesCursorImage *cursor = XFixesGetCursorImage(r->display);
    if (!cursor)
        return;
    for (int y = 0; y < cursor->height; y++)
        for (int x = 0; x < cursor->width; x++)
        {
            int frameX = cursor->x - cursor->xhot + x, frameY = cursor->y - cursor->yhot + y;
            if (frameX < 0 || frameY < 0 || frameX >= r->width || frameY >= r->height)
                continue;
            unsigned long argb = cursor->pixels[y * cursor->width + x];
            unsigned alpha = (argb >> 24) & 0xFF;
            unsigned char *pixel = frame + ((long)frameY * r->width + frameX) * 4;
            for (int c = 0; c < 3; c++)
                pixel[c] = (unsigned char)(((argb >> (8 * c)) & 0xFF) + pixel[c] * (255 - alpha) / 255);
        }
    XFree(cursor);
}

/* The screen as BGRA into buffer; gives the bytes written, or 0. */
size_t fmdesktopx11_reader_getFrame(fmdesktop_reader *r, unsigned char *buffer, int bufferSize)
{
    if (!r || !r->display || (long)r->width * r->height * 4 > bufferSize)
        return 0;
    Window root = RootWindow(r->display, r->screen), child;
    XImage *image = XGetImage(r->display, root, 0, 0, (unsigned)r->width, (unsigned)r->height, AllPlanes, ZPixmap);
    if (!image)
    {
        fm_log(&r->log, "XGetImage failed\n");
        return 0;
    }
    /* A true-colour visual gives each channel by its mask; an indexed one (as Xvfb's default
     * depth 8) through the colormap. */
    XColor palette[256];
    int indexed = image->red_mask == 0 || image->green_mask == 0 || image->blue_mask == 0;
    if (indexed)
    {
        for (int i = 0; i < 256; i++)
            palette[i].pixel = (unsigned long)i;
        XQueryColors(r->display, DefaultColormap(r->display, r->screen), palette, image->depth < 8 ? 1 << image->depth : 256);
    }
    for (int y = 0; y < r->height; y++)
        for (int x = 0; x < r->width; x++)
        {
            unsigned long rgb = XGetPixel(image, x, y);
            unsigned char *pixel = buffer + ((long)y * r->width + x) * 4;
            if (indexed)
            {
                XColor *colour = &palette[rgb & 0xFF];
                pixel[0] = (unsigned char)(colour->blue >> 8);
                pixel[1] = (unsigned char)(colour->green >> 8);
                pixel[2] = (unsigned char)(colour->red >> 8);
            }
            else
            {
                pixel[0] = (unsigned char)((rgb & image->blue_mask) * 255 / image->blue_mask);
                pixel[1] = (unsigned char)((rgb & image->green_mask) * 255 / image->green_mask);
                pixel[2] = (unsigned char)((rgb & image->red_mask) * 255 / image->red_mask);
            }
            pixel[3] = 255;
        }
    XDestroyImage(image);
    int rootX, rootY, windowX, windowY;
    unsigned mask;
    if (XQueryPointer(r->display, root, &root, &child, &rootX, &rootY, &windowX, &windowY, &mask))
    {
        r->cursorX = rootX;
        r->cursorY = rootY;
    }
    if (r->showCursor)
        fmdesktop_draw_cursor(r, buffer);
    return (size_t)r->width * r->height * 4;
}
