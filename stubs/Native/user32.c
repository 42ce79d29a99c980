/*
 * Stand-in for Windows' user32.dll calls, done natively over X11 for Mono's WinForms driver.
 * Only the functions the plug-in calls: FindWindow, PostMessage and LoadCursorFromFile.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/Xcursor/Xcursor.h>

static Display *dpy;
static int failed;
static int (*prev_handler)(Display *, XErrorEvent *);

/* Errors on this connection (a window that has gone away) only set a flag; others go on. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d != dpy && prev_handler)
        return prev_handler(d, e);
    failed = 1;
    return 0;
}

/* The one connection of the process, opened on first use and kept, as cursors live on it. */
static Display *display(void)
{
    int (*h)(Display *, XErrorEvent *);

    if (!dpy && !(dpy = XOpenDisplay(NULL)))
        return NULL;
    h = XSetErrorHandler(on_error);
    if (h != on_error)
        prev_handler = h;
    failed = 0;
    return dpy;
}

static int has_title(Window w, const char *title)
{
    char *name = NULL;
    unsigned char *prop = NULL;
    Atom type;
    int format, same = 0;
    unsigned long n, left;

    if (XFetchName(dpy, w, &name) && name) {
        same = !strcmp(name, title);
        XFree(name);
    }
    if (!same && XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 1024,
            False, XInternAtom(dpy, "UTF8_STRING", False), &type, &format, &n, &left, &prop) == Success
            && prop) {
        same = format == 8 && !strcmp((char *)prop, title);
        XFree(prop);
    }
    return same;
}

/* A form's titled X window holds its client window, which is the form's Handle. */
static Window find(Window w, const char *title)
{
    Window root, parent, *kids = NULL, hit = 0;
    unsigned int n = 0, i;

    if (!XQueryTree(dpy, w, &root, &parent, &kids, &n))
        return 0;
    if (n && has_title(w, title))
        hit = kids[0];
    for (i = 0; !hit && i < n; i++)
        hit = find(kids[i], title);
    if (kids)
        XFree(kids);
    return hit;
}

void *FindWindow(const char *class_name, const char *title)
{
    (void)class_name;
    if (!title || !display())
        return NULL;
    return (void *)find(DefaultRootWindow(dpy), title);
}

/* Mono's driver turns this ClientMessage into a message for the control's WndProc. */
int PostMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    XEvent ev;
    XWindowAttributes attr;
    Window w = (Window)hwnd;
    int ok;

    if (!display())
        return 0;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = w;
    ev.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)w;
    ev.xclient.data.l[1] = msg;
    ev.xclient.data.l[2] = (long)wparam;
    ev.xclient.data.l[3] = (long)lparam;
    ok = XGetWindowAttributes(dpy, w, &attr) && XSendEvent(dpy, w, False, 0, &ev);
    XSync(dpy, False);
    return ok && !failed;
}

static unsigned rd16(const unsigned char *p) { return p[0] | p[1] << 8; }
static uint32_t rd32(const unsigned char *p) { return rd16(p) | (uint32_t)rd16(p + 2) << 16; }

/* Reads the first image of a 32-bit .cur file (backslashes taken as '/') into an X cursor. */
void *LoadCursorFromFile(const unsigned short *wpath)
{
    char path[4096];
    unsigned char *b = NULL, *h, *s;
    size_t i = 0, size = 0;
    uint32_t c, n, off, w, ht, x, y, a;
    XcursorImage *img;
    Cursor cur = 0;
    FILE *f;

    for (; wpath && *wpath && i < sizeof path - 4; wpath++) {
        c = *wpath;
        if (c >= 0xd800 && c < 0xdc00 && wpath[1] >= 0xdc00 && wpath[1] < 0xe000)
            c = 0x10000 + ((c - 0xd800) << 10) + (*++wpath - 0xdc00);
        if (c == '\\')
            c = '/';
        n = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3; /* UTF-8 continuation bytes */
        path[i++] = n ? (0xff80 >> n & 0xff) | c >> 6 * n : c;
        while (n--)
            path[i++] = 0x80 | (c >> 6 * n & 0x3f);
    }
    path[i] = 0;

    if (!(f = fopen(path, "rb")))
        return NULL;
    if (!fseek(f, 0, SEEK_END) && (long)(size = ftell(f)) > 0 && (b = malloc(size))) {
        rewind(f);
        if (fread(b, 1, size, f) != size)
            size = 0;
    }
    fclose(f);

    if (b && size >= 22 && rd16(b + 2) == 2 && rd16(b + 4) >= 1
            && (size_t)(off = rd32(b + 18)) + 40 <= size && display()) {
        h = b + off;
        w = rd32(h + 4);
        ht = rd32(h + 8) / 2;
        if (rd16(h + 14) == 32 && w && ht && w <= 256 && ht <= 256
                && off + (size_t)rd32(h) + w * ht * 4 <= size && (img = XcursorImageCreate(w, ht))) {
            s = h + rd32(h);
            img->xhot = rd16(b + 10);
            img->yhot = rd16(b + 12);
            for (y = 0; y < ht; y++)
                for (x = 0; x < w; x++, s += 4) {
                    a = s[3];
                    img->pixels[(ht - 1 - y) * w + x] = a << 24 | (s[2] * a / 255) << 16
                        | (s[1] * a / 255) << 8 | s[0] * a / 255;
                }
            cur = XcursorImageLoadCursor(dpy, img);
            XcursorImageDestroy(img);
            XSync(dpy, False);
        }
    }
    free(b);
    return (void *)cur;
}
