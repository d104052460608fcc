/* Stand-in for the Win32 window, GDI and waveOut calls that MpvNative makes, for running under Mono on X11.
 *
 * Window handles are X window ids (Mono's Control.Handle is one), a window is its own DC, and frames
 * are scaled into an XImage and put on the window. The waveOut device plays nothing but keeps real
 * time: written blocks are marked done as time passes at the format's byte rate. When
 * PTT_WAVEOUT_FILE names a file, the bytes written are appended to it.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct { int32_t left, top, right, bottom; } RECT;

/* ---------- user32 / gdi32 ---------- */

static pthread_mutex_t xlock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static GC gc;
static int stretch_mode = 1;
static uint32_t *img_buf;
static size_t img_cap;

/* Opens the stand-in's own display connection on first use; callers hold xlock. */
static int ensure_display(void)
{
    if (dpy) return 1;
    dpy = XOpenDisplay(NULL);
    if (!dpy) return 0;
    gc = XCreateGC(dpy, DefaultRootWindow(dpy), 0, NULL);
    return 1;
}

int GetClientRect(unsigned long h, RECT *r)
{
    XWindowAttributes a;
    int ok = 0;
    pthread_mutex_lock(&xlock);
    if (ensure_display() && XGetWindowAttributes(dpy, (Window)h, &a)) {
        r->left = 0; r->top = 0; r->right = a.width; r->bottom = a.height;
        ok = 1;
    }
    pthread_mutex_unlock(&xlock);
    return ok;
}

unsigned long CreateWindowEx(int ex, const void *cls, const void *name, int style, int x, int y, int w, int h,
                             unsigned long parent, void *menu, void *inst, void *param)
{
    Window win = 0;
    pthread_mutex_lock(&xlock);
    if (ensure_display()) {
        unsigned long black = BlackPixel(dpy, DefaultScreen(dpy));
        win = XCreateSimpleWindow(dpy, (Window)parent, x, y, w > 0 ? w : 1, h > 0 ? h : 1, 0, black, black);
        XMapWindow(dpy, win);
        XFlush(dpy);
    }
    pthread_mutex_unlock(&xlock);
    return win;
}

unsigned long CreateWindowExW(int ex, const void *cls, const void *name, int style, int x, int y, int w, int h,
                              unsigned long parent, void *menu, void *inst, void *param)
{
    return CreateWindowEx(ex, cls, name, style, x, y, w, h, parent, menu, inst, param);
}

int MoveWindow(unsigned long h, int x, int y, int w, int ht, int repaint)
{
    pthread_mutex_lock(&xlock);
    if (dpy) { XMoveResizeWindow(dpy, (Window)h, x, y, w > 0 ? w : 1, ht > 0 ? ht : 1); XFlush(dpy); }
    pthread_mutex_unlock(&xlock);
    return 1;
}

int DestroyWindow(unsigned long h)
{
    pthread_mutex_lock(&xlock);
    if (dpy) { XDestroyWindow(dpy, (Window)h); XFlush(dpy); }
    pthread_mutex_unlock(&xlock);
    return 1;
}

unsigned long GetDC(unsigned long h) { return h; }

int ReleaseDC(unsigned long h, unsigned long dc)
{
    pthread_mutex_lock(&xlock);
    if (dpy) XFlush(dpy);
    pthread_mutex_unlock(&xlock);
    return 1;
}

int SetStretchBltMode(unsigned long dc, int mode)
{
    int prev = stretch_mode;
    stretch_mode = mode;
    return prev;
}

#define BLACKNESS 0x42

int PatBlt(unsigned long dc, int x, int y, int w, int h, uint32_t rop)
{
    if (rop != BLACKNESS || w <= 0 || h <= 0) return 1;
    pthread_mutex_lock(&xlock);
    if (dpy) {
        XSetForeground(dpy, gc, BlackPixel(dpy, DefaultScreen(dpy)));
        XFillRectangle(dpy, (Window)dc, gc, x, y, w, h);
    }
    pthread_mutex_unlock(&xlock);
    return 1;
}

typedef struct {
    uint32_t biSize; int32_t biWidth, biHeight;
    int16_t biPlanes, biBitCount; uint32_t biCompression, biSizeImage;
    int32_t biXPels, biYPels; uint32_t biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

/* Position of the lowest set bit of a visual's colour mask, to place 8-bit channels in a pixel. */
static int mask_shift(unsigned long m)
{
    int s = 0;
    if (!m) return 0;
    while (!(m & 1)) { m >>= 1; s++; }
    return s;
}

/* Scales the source box of a 24-bit BGR frame (top-down when biHeight is negative) into the
 * destination box with nearest-neighbour sampling and puts it on the window. Returns the lines drawn. */
int StretchDIBits(unsigned long dc, int xd, int yd, int wd, int hd, int xs, int ys, int ws, int hs,
                  const uint8_t *bits, const BITMAPINFOHEADER *bmi, uint32_t usage, uint32_t rop)
{
    if (!bits || !bmi || bmi->biBitCount != 24 || wd <= 0 || hd <= 0 || ws <= 0 || hs <= 0) return 0;
    int bw = bmi->biWidth, bh = bmi->biHeight < 0 ? -bmi->biHeight : bmi->biHeight;
    int topdown = bmi->biHeight < 0;
    size_t stride = ((size_t)bw * 3 + 3) & ~(size_t)3;
    int drawn = 0;
    pthread_mutex_lock(&xlock);
    if (dpy) {
        Visual *vis = DefaultVisual(dpy, DefaultScreen(dpy));
        int rs = mask_shift(vis->red_mask), gs = mask_shift(vis->green_mask), bs = mask_shift(vis->blue_mask);
        size_t need = (size_t)wd * hd;
        if (need > img_cap) {
            uint32_t *nb = realloc(img_buf, need * 4);
            if (nb) { img_buf = nb; img_cap = need; }
        }
        if (need <= img_cap) {
            for (int y = 0; y < hd; y++) {
                int sy = ys + (int)((long long)y * hs / hd);
                if (sy >= bh) sy = bh - 1;
                const uint8_t *row = bits + stride * (size_t)(topdown ? sy : bh - 1 - sy);
                uint32_t *out = img_buf + (size_t)y * wd;
                for (int x = 0; x < wd; x++) {
                    int sx = xs + (int)((long long)x * ws / wd);
                    if (sx >= bw) sx = bw - 1;
                    const uint8_t *p = row + sx * 3;
                    out[x] = ((uint32_t)p[2] << rs) | ((uint32_t)p[1] << gs) | ((uint32_t)p[0] << bs);
                }
            }
            XImage *img = XCreateImage(dpy, vis, DefaultDepth(dpy, DefaultScreen(dpy)), ZPixmap, 0,
                                       (char *)img_buf, wd, hd, 32, wd * 4);
            if (img) {
                XPutImage(dpy, (Window)dc, gc, img, 0, 0, xd, yd, wd, hd);
                img->data = NULL;   /* the buffer is kept for the next frame */
                XDestroyImage(img);
                drawn = hd;
            }
        }
    }
    pthread_mutex_unlock(&xlock);
    return drawn;
}

/* ---------- winmm ---------- */

unsigned int timeBeginPeriod(unsigned int ms) { return 0; }

typedef struct {
    uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct WAVEHDR {
    char *lpData; uint32_t dwBufferLength, dwBytesRecorded;
    void *dwUser; uint32_t dwFlags, dwLoops; struct WAVEHDR *lpNext; void *reserved;
} WAVEHDR;

typedef struct { uint32_t wType; uint32_t cb; uint32_t pad; } MMTIME;

#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 0x10
#define TIME_BYTES 4
#define QMAX 64

typedef struct {
    pthread_mutex_t lock;
    pthread_t thread;
    int stop, paused;
    double rate;                 /* bytes per second */
    double played;               /* bytes played so far */
    uint64_t written;            /* bytes queued so far */
    WAVEHDR *queue[QMAX];        /* blocks in write order */
    uint64_t ends[QMAX];         /* byte count at the end of each queued block */
    int count;
    double last;                 /* time of the last advance */
    FILE *dump;
} WaveDev;

static double now_sec(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* Moves the play position on by the time passed, never past what was written, and marks finished
 * blocks done. Caller holds d->lock. */
static void advance(WaveDev *d)
{
    double t = now_sec();
    if (!d->paused) {
        d->played += (t - d->last) * d->rate;
        if (d->played > (double)d->written) d->played = (double)d->written;
    }
    d->last = t;
    int done = 0;
    while (done < d->count && d->ends[done] <= (uint64_t)d->played) {
        d->queue[done]->dwFlags = (d->queue[done]->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        done++;
    }
    if (done) {
        memmove(d->queue, d->queue + done, (d->count - done) * sizeof(d->queue[0]));
        memmove(d->ends, d->ends + done, (d->count - done) * sizeof(d->ends[0]));
        d->count -= done;
    }
}

static void *wave_thread(void *arg)
{
    WaveDev *d = arg;
    for (;;) {
        pthread_mutex_lock(&d->lock);
        if (d->stop) { pthread_mutex_unlock(&d->lock); break; }
        advance(d);
        pthread_mutex_unlock(&d->lock);
        usleep(5000);
    }
    return NULL;
}

int waveOutOpen(WaveDev **h, unsigned int dev, const WAVEFORMATEX *fmt, void *cb, void *inst, unsigned int flags)
{
    if (!fmt || fmt->nAvgBytesPerSec == 0) return 32;   /* WAVERR_BADFORMAT */
    WaveDev *d = calloc(1, sizeof(WaveDev));
    if (!d) return 7;                                   /* MMSYSERR_NOMEM */
    pthread_mutex_init(&d->lock, NULL);
    d->rate = fmt->nAvgBytesPerSec;
    d->last = now_sec();
    const char *f = getenv("PTT_WAVEOUT_FILE");
    if (f && *f) d->dump = fopen(f, "ab");
    if (pthread_create(&d->thread, NULL, wave_thread, d) != 0) { free(d); return 1; }
    *h = d;
    return 0;
}

int waveOutClose(WaveDev *d)
{
    pthread_mutex_lock(&d->lock);
    d->stop = 1;
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    if (d->dump) fclose(d->dump);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return 0;
}

int waveOutPrepareHeader(WaveDev *d, WAVEHDR *hdr, int size)
{
    hdr->dwFlags = (hdr->dwFlags & ~WHDR_DONE) | WHDR_PREPARED;
    return 0;
}

int waveOutUnprepareHeader(WaveDev *d, WAVEHDR *hdr, int size)
{
    if (hdr->dwFlags & WHDR_INQUEUE) return 33;         /* WAVERR_STILLPLAYING */
    hdr->dwFlags &= ~WHDR_PREPARED;
    return 0;
}

int waveOutWrite(WaveDev *d, WAVEHDR *hdr, int size)
{
    int rc = 0;
    pthread_mutex_lock(&d->lock);
    advance(d);
    if (d->count >= QMAX) rc = 1;
    else {
        hdr->dwFlags = (hdr->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
        d->written += hdr->dwBufferLength;
        d->queue[d->count] = hdr;
        d->ends[d->count] = d->written;
        d->count++;
        if (d->dump) { fwrite(hdr->lpData, 1, hdr->dwBufferLength, d->dump); fflush(d->dump); }
    }
    pthread_mutex_unlock(&d->lock);
    return rc;
}

int waveOutPause(WaveDev *d)
{
    pthread_mutex_lock(&d->lock);
    advance(d);
    d->paused = 1;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int waveOutRestart(WaveDev *d)
{
    pthread_mutex_lock(&d->lock);
    advance(d);
    d->paused = 0;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

/* Marks every queued block done and sets the position back to zero. */
int waveOutReset(WaveDev *d)
{
    pthread_mutex_lock(&d->lock);
    for (int i = 0; i < d->count; i++) d->queue[i]->dwFlags = (d->queue[i]->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    d->count = 0;
    d->played = 0;
    d->written = 0;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int waveOutGetPosition(WaveDev *d, MMTIME *t, int size)
{
    pthread_mutex_lock(&d->lock);
    advance(d);
    t->wType = TIME_BYTES;
    t->cb = (uint32_t)d->played;
    pthread_mutex_unlock(&d->lock);
    return 0;
}
