/* Stand-in for the Windows DLL entry points (user32, gdi32, ole32, kernel32, Media Foundation)
 * that the program calls on its jobs' paths, for running under Mono on Linux. Mono reaches it
 * through the <dllmap> entries in TextSnap.exe.config; each entry maps one Windows function here.
 * Built by TextSnap.csproj on Linux: gcc -shared -fPIC -o libtextsnapwin32.so win32.c -lX11 -lXext -lXtst -lXRes -lXfixes -ldl */
#include <stdint.h>
#include <string.h>
#include <pthread.h>
#include <unistd.h>
#include <sys/syscall.h>
#include <dlfcn.h>
#include <stdlib.h>
#include <stdio.h>
#include <sys/wait.h>
#include <signal.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/shape.h>
#include <X11/extensions/Xfixes.h>
#include <poll.h>

/* One connection to the X server of $DISPLAY, opened on first use and shared by all threads. */
static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static Display *X(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) dpy = XOpenDisplay(NULL);
    pthread_mutex_unlock(&lock);
    return dpy;
}

static int ignore(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

/* A function of libgdiplus, the library Mono's System.Drawing runs on, or 0. */
static void *gdiplus(const char *name)
{
    static void *lib;
    if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_LAZY);
    return lib ? dlsym(lib, name) : 0;
}

/* A window handle is an X window id. The top-level window holding w is the child of the root
 * on the way up from w. */
static Window top_level(Display *d, Window w)
{
    Window root, parent, *kids;
    unsigned int n;
    while (w) {
        if (!XQueryTree(d, w, &root, &parent, &kids, &n)) return 0;
        if (kids) XFree(kids);
        if (parent == root || parent == 0) return w;
        w = parent;
    }
    return 0;
}

/* ---- user32: shortcuts ----
 * There is no global shortcut to register with here: a registration is accepted, so the program's
 * shortcuts can be set and changed, and it never fires. */
int RegisterHotKey(void *hwnd, int id, unsigned int mods, unsigned int vk)
{
    (void)hwnd; (void)id; (void)mods;
    return vk != 0;
}

int UnregisterHotKey(void *hwnd, int id)
{
    (void)hwnd; (void)id;
    return 1;
}

/* ---- user32: windows ----
 * The window the person works in is the X window that has the keyboard focus, taken up to its
 * top-level window; its title is _NET_WM_NAME (or WM_NAME); its process is _NET_WM_PID, or the
 * X-Resource extension's answer for the client that made it. */
void *GetForegroundWindow(void)
{
    Display *d = X();
    Window focus; int revert;
    if (!d) return 0;
    XSetErrorHandler(ignore);
    XGetInputFocus(d, &focus, &revert);
    if (focus == None || focus == PointerRoot) return 0;
    return (void *)top_level(d, focus);
}

void *GetAncestor(void *hwnd, unsigned int flags)
{
    Display *d = X();
    (void)flags;
    return d ? (void *)top_level(d, (Window)hwnd) : 0;
}

int GetWindowTextW(void *hwnd, uint16_t *text, int max)
{
    Display *d = X();
    Window w;
    unsigned char *name = 0;
    Atom type; int format; unsigned long count, left;
    int n = 0;
    if (!d || !text || max <= 0) return 0;
    text[0] = 0;
    w = top_level(d, (Window)hwnd);
    if (!w) return 0;
    if (XGetWindowProperty(d, w, XInternAtom(d, "_NET_WM_NAME", False), 0, 4096, False,
            XInternAtom(d, "UTF8_STRING", False), &type, &format, &count, &left, &name) != Success || !name) {
        if (name) XFree(name);
        name = 0;
        XFetchName(d, w, (char **)&name);
    }
    if (!name) return 0;
    /* UTF-8 to UTF-16, as Windows' wide functions write it. */
    for (unsigned char *p = name; *p && n < max - 2; ) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18; c |= (*p++ & 63) << 12; c |= (*p++ & 63) << 6; c |= *p++ & 63; }
        else if (c >= 0xE0) { c = (c & 15) << 12; c |= (*p++ & 63) << 6; c |= *p++ & 63; }
        else if (c >= 0xC0) { c = (c & 31) << 6; c |= *p++ & 63; }
        if (c >= 0x10000) { c -= 0x10000; text[n++] = 0xD800 | (c >> 10); text[n++] = 0xDC00 | (c & 0x3FF); }
        else text[n++] = (uint16_t)c;
    }
    text[n] = 0;
    XFree(name);
    return n;
}

unsigned int GetWindowThreadProcessId(void *hwnd, unsigned int *pid)
{
    Display *d = X();
    Window w;
    unsigned char *data = 0;
    Atom type; int format; unsigned long count, left;
    unsigned int found = 0;
    if (pid) *pid = 0;
    if (!d) return 0;
    w = top_level(d, (Window)hwnd);
    if (!w) return 0;
    if (XGetWindowProperty(d, w, XInternAtom(d, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
            &type, &format, &count, &left, &data) == Success && data && count == 1)
        found = (unsigned int)*(unsigned long *)data;
    if (data) XFree(data);
    if (!found) {
        XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
        long n = 0; XResClientIdValue *ids = 0;
        if (XResQueryClientIds(d, 1, &spec, &n, &ids) == Success) {
            for (long i = 0; i < n && !found; i++) { pid_t p = XResGetClientPid(&ids[i]); if (p > 0) found = (unsigned int)p; }
            XResClientIdsDestroy(n, ids);
        }
    }
    if (pid) *pid = found;
    return found;   /* no threads apart: the process stands for its thread */
}

/* The next window below, in the stacking order of the root's children (GW_HWNDNEXT, 2). */
void *GetWindow(void *hwnd, unsigned int cmd)
{
    Display *d = X();
    Window root, parent, *kids, w, next = 0;
    unsigned int n;
    if (!d || cmd != 2) return 0;
    w = top_level(d, (Window)hwnd);
    if (!XQueryTree(d, DefaultRootWindow(d), &root, &parent, &kids, &n)) return 0;
    for (unsigned int i = 1; i < n; i++) if (kids[i] == w) next = kids[i - 1];
    if (kids) XFree(kids);
    return (void *)next;
}

int IsWindowVisible(void *hwnd)
{
    Display *d = X();
    XWindowAttributes a;
    return d && XGetWindowAttributes(d, (Window)hwnd, &a) && a.map_state == IsViewable;
}

/* GWL_EXSTYLE (-20): a window that bypasses the window manager (a menu, a tip) counts as a
 * tool window (0x80), which Windows leaves out of the windows a person works in. */
int GetWindowLongW(void *hwnd, int index)
{
    Display *d = X();
    XWindowAttributes a;
    if (!d || index != -20 || !XGetWindowAttributes(d, (Window)hwnd, &a)) return 0;
    return a.override_redirect ? 0x80 : 0;
}

int SetForegroundWindow(void *hwnd)
{
    Display *d = X();
    Window w;
    if (!d) return 0;
    w = top_level(d, (Window)hwnd);
    if (!w) return 0;
    XRaiseWindow(d, w);
    XSetInputFocus(d, w, RevertToParent, CurrentTime);
    XFlush(d);
    return 1;
}

int BringWindowToTop(void *hwnd) { return SetForegroundWindow(hwnd); }

void *SetFocus(void *hwnd)
{
    void *before = GetForegroundWindow();
    SetForegroundWindow(hwnd);
    return before;
}

/* X has one keyboard focus for every client, so there are no input queues to join. */
int AttachThreadInput(unsigned int attach, unsigned int to, int join) { (void)attach; (void)to; (void)join; return 1; }

/* ---- user32: clipboard listeners ----
 * A change of the clipboard is a new owner of the X CLIPBOARD selection, which XFixes reports. A
 * thread with a display connection of its own (so it never waits on the program's) counts each
 * change as Windows' sequence number does, and posts WM_CLIPBOARDUPDATE to every window added as a
 * listener, the way Mono's X11 driver posts a message: a ClientMessage of type
 * _SWF_PostMessageAtom carrying (hwnd, message, wParam, lParam), sent to the window.
 * A change this process made itself is counted but not posted. On Windows the count moves as the
 * program copies, so the program knows the change that follows for its own; Mono holds the copy
 * back until its message loop flushes, so the count that the program keeps right after its copy
 * is the one before it, and its own copy would come back to it as another program's. Nor is a
 * change to no owner posted, which comes before each of Mono's copies here: the program's read,
 * 150 ms later, would find the copy after it, not an empty clipboard. */
#define LISTENERS 16
static Display *watch;
static pthread_mutex_t watch_lock = PTHREAD_MUTEX_INITIALIZER;
static Window listeners[LISTENERS];
static int fixes_event;
static Atom post_message;
static unsigned int sequence;

/* Whether the window belongs to this process, by the X-Resource extension's answer. */
static int own_window(Window w)
{
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
    long n = 0; XResClientIdValue *ids = 0;
    int own = 0;
    if (XResQueryClientIds(watch, 1, &spec, &n, &ids) == Success) {
        for (long i = 0; i < n; i++) if (XResGetClientPid(&ids[i]) == getpid()) own = 1;
        XResClientIdsDestroy(n, ids);
    }
    return own;
}

/* Counts and hands on the changes that have arrived; called with watch_lock held. */
static void drain(void)
{
    XEvent e;
    while (XPending(watch)) {
        XNextEvent(watch, &e);
        if (e.type != fixes_event + XFixesSelectionNotify) continue;
        sequence++;
        Window owner = ((XFixesSelectionNotifyEvent *)&e)->owner;
        if (!owner || own_window(owner)) continue;
        for (int i = 0; i < LISTENERS; i++) {
            XEvent m;
            if (!listeners[i]) continue;
            memset(&m, 0, sizeof m);
            m.xclient.type = ClientMessage;
            m.xclient.window = listeners[i];
            m.xclient.message_type = post_message;
            m.xclient.format = 32;
            m.xclient.data.l[0] = (long)listeners[i];
            m.xclient.data.l[1] = 0x031D;   /* WM_CLIPBOARDUPDATE */
            XSendEvent(watch, listeners[i], False, NoEventMask, &m);
        }
        XFlush(watch);
    }
}

static void *watching(void *arg)
{
    struct pollfd p = { ConnectionNumber(watch), POLLIN, 0 };
    (void)arg;
    for (;;) {
        poll(&p, 1, 250);
        pthread_mutex_lock(&watch_lock);
        drain();
        pthread_mutex_unlock(&watch_lock);
    }
    return 0;
}

/* Opens the watcher's connection and starts its thread, once; whether it watches. */
static int watch_clipboard(void)
{
    int ok, error;
    pthread_t t;
    pthread_mutex_lock(&watch_lock);
    if (!watch && (watch = XOpenDisplay(NULL))) {
        if (XFixesQueryExtension(watch, &fixes_event, &error)) {
            post_message = XInternAtom(watch, "_SWF_PostMessageAtom", False);
            XFixesSelectSelectionInput(watch, DefaultRootWindow(watch), XInternAtom(watch, "CLIPBOARD", False),
                XFixesSetSelectionOwnerNotifyMask);
            XFlush(watch);
            pthread_create(&t, 0, watching, 0);
            pthread_detach(t);
        } else { XCloseDisplay(watch); watch = 0; }
    }
    ok = watch != 0;
    pthread_mutex_unlock(&watch_lock);
    return ok;
}

int AddClipboardFormatListener(void *hwnd)
{
    int added = 0;
    if (!hwnd || !watch_clipboard()) return 0;
    pthread_mutex_lock(&watch_lock);
    for (int i = 0; i < LISTENERS && !added; i++) if (!listeners[i]) { listeners[i] = (Window)hwnd; added = 1; }
    pthread_mutex_unlock(&watch_lock);
    return added;
}

int RemoveClipboardFormatListener(void *hwnd)
{
    int removed = 0;
    pthread_mutex_lock(&watch_lock);
    for (int i = 0; i < LISTENERS; i++) if (listeners[i] == (Window)hwnd) { listeners[i] = 0; removed = 1; }
    pthread_mutex_unlock(&watch_lock);
    return removed;
}

/* A round trip first, so a change the server has already made (this program's own copy too) is
 * counted before the answer. */
unsigned int GetClipboardSequenceNumber(void)
{
    unsigned int n;
    if (!watch_clipboard()) return 0;
    pthread_mutex_lock(&watch_lock);
    XSync(watch, False);
    drain();
    n = sequence;
    pthread_mutex_unlock(&watch_lock);
    return n;
}

/* ---- kernel32 ---- */
unsigned int GetCurrentThreadId(void) { return (unsigned int)syscall(SYS_gettid); }

typedef struct { int x, y; } POINT;

/* The topmost viewable window under the point. */
void *WindowFromPoint(POINT p)
{
    Display *d = X();
    Window root, parent, *kids, hit = 0;
    unsigned int n;
    XWindowAttributes a;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &kids, &n)) return 0;
    for (int i = (int)n - 1; i >= 0 && !hit; i--)
        if (XGetWindowAttributes(d, kids[i], &a) && a.map_state == IsViewable
            && p.x >= a.x && p.y >= a.y && p.x < a.x + a.width && p.y < a.y + a.height) hit = kids[i];
    if (kids) XFree(kids);
    return (void *)hit;
}

/* ---- user32, gdi32: the mouse pointer, drawn into recordings ----
 * The pointer's place is XQueryPointer's, and its picture and hotspot XFixesGetCursorImage's, on a
 * connection of their own, since the recorder asks from its own thread. The cursor handle is the
 * picture's XFixes serial. The HDC that Mono's Graphics.GetHdc hands out is that Graphics' own
 * libgdiplus GpGraphics, so the picture is drawn on it with libgdiplus' calls; and an HBITMAP from
 * Mono's Bitmap.GetHbitmap is a libgdiplus image, which DeleteObject disposes (a region that
 * CreateRoundRectRgn made, it deletes as a region). */
typedef struct { uint32_t size, flags; void *cursor; POINT pt; } CURSORINFO;
typedef struct { int icon, xhot, yhot; void *mask, *color; } ICONINFO;
typedef int (*FromScan0)(int, int, int, int, void *, void **);
typedef int (*DrawImage)(void *, void *, int, int, int, int);
typedef int (*DisposeImage)(void *);
typedef int (*GetDC)(void *, void **);
typedef int (*ReleaseDC)(void *, void *);
static Display *pointer;
static pthread_mutex_t pointer_lock = PTHREAD_MUTEX_INITIALIZER;

/* The pointer's picture now, or 0; XFree it. */
static XFixesCursorImage *cursor_image(void)
{
    int event, error;
    XFixesCursorImage *img = 0;
    pthread_mutex_lock(&pointer_lock);
    if (!pointer) pointer = XOpenDisplay(NULL);
    if (pointer && XFixesQueryExtension(pointer, &event, &error)) img = XFixesGetCursorImage(pointer);
    pthread_mutex_unlock(&pointer_lock);
    return img;
}

int GetCursorInfo(CURSORINFO *info)
{
    XFixesCursorImage *img = cursor_image();
    Window root, child;
    int x, y, wx, wy, ok = 0;
    unsigned int mask;
    if (!img) return 0;
    pthread_mutex_lock(&pointer_lock);
    if (XQueryPointer(pointer, DefaultRootWindow(pointer), &root, &child, &x, &y, &wx, &wy, &mask)) {
        info->flags = 1;   /* CURSOR_SHOWING */
        info->cursor = (void *)(uintptr_t)(img->cursor_serial ? img->cursor_serial : 1);
        info->pt.x = x; info->pt.y = y;
        ok = 1;
    }
    pthread_mutex_unlock(&pointer_lock);
    XFree(img);
    return ok;
}

/* The hotspot only: no mask or colour bitmaps are made. */
int GetIconInfo(void *icon, ICONINFO *info)
{
    XFixesCursorImage *img = cursor_image();
    (void)icon;
    if (!img) return 0;
    memset(info, 0, sizeof *info);
    info->xhot = img->xhot; info->yhot = img->yhot;
    XFree(img);
    return 1;
}

/* The pointer's picture at x, y, at its own size when w and h are 0. */
int DrawIconEx(void *hdc, int x, int y, void *icon, int w, int h, int step, void *brush, int flags)
{
    void *bitmap = 0, *again = 0;
    XFixesCursorImage *img;
    uint32_t *argb;
    int drawn = 0;
    (void)icon; (void)step; (void)brush; (void)flags;
    if (!hdc) return 0;
    FromScan0 create = (FromScan0)gdiplus("GdipCreateBitmapFromScan0");
    DrawImage draw = (DrawImage)gdiplus("GdipDrawImageRectI");
    DisposeImage dispose = (DisposeImage)gdiplus("GdipDisposeImage");
    GetDC get = (GetDC)gdiplus("GdipGetDC");
    ReleaseDC release = (ReleaseDC)gdiplus("GdipReleaseDC");
    if (!create || !draw || !dispose || !get || !release || !(img = cursor_image())) return 0;
    /* XFixes gives premultiplied ARGB, one pixel in each long. */
    argb = malloc((size_t)img->width * img->height * 4);
    for (int i = 0; i < img->width * img->height; i++) argb[i] = (uint32_t)img->pixels[i];
    if (create(img->width, img->height, img->width * 4, 0x000E200B /* PixelFormat32bppPARGB */, argb, &bitmap) == 0) {
        /* The Graphics refuses drawing while its HDC is out: it is given back for the drawing,
         * then taken out again for the caller, who still holds it. */
        release(hdc, hdc);
        drawn = draw(hdc, bitmap, x, y, w ? w : img->width, h ? h : img->height) == 0;
        get(hdc, &again);
        dispose(bitmap);
    }
    free(argb);
    XFree(img);
    return drawn;
}

/* The regions CreateRoundRectRgn made, which DeleteObject deletes as regions, not images. */
typedef struct made_region { void *region; struct made_region *next; } made_region;
static made_region *regions;

int DeleteObject(void *obj)
{
    DisposeImage dispose = (DisposeImage)gdiplus("GdipDisposeImage");
    DisposeImage drop = (DisposeImage)gdiplus("GdipDeleteRegion");
    for (made_region **at = &regions; *at; at = &(*at)->next)
        if ((*at)->region == obj) {
            made_region *gone = *at;
            *at = gone->next;
            free(gone);
            return drop && drop(obj) == 0;
        }
    return obj && dispose && dispose(obj) == 0;
}

/* ---- user32: the keyboard ----
 * Windows' virtual-key codes turned into X keysyms; keys go to the X server through XTEST, so a
 * key press reaches the focused window as if typed. */
static KeySym keysym(unsigned int vk)
{
    if (vk >= 0x41 && vk <= 0x5A) return XK_a + (vk - 0x41);
    if (vk >= 0x30 && vk <= 0x39) return XK_0 + (vk - 0x30);
    if (vk >= 0x70 && vk <= 0x7B) return XK_F1 + (vk - 0x70);
    switch (vk) {
        case 0x08: return XK_BackSpace;   case 0x09: return XK_Tab;      case 0x0D: return XK_Return;
        case 0x10: case 0xA0: return XK_Shift_L;   case 0xA1: return XK_Shift_R;
        case 0x11: case 0xA2: return XK_Control_L; case 0xA3: return XK_Control_R;
        case 0x12: case 0xA4: return XK_Alt_L;     case 0xA5: return XK_Alt_R;
        case 0x1B: return XK_Escape;      case 0x20: return XK_space;    case 0x21: return XK_Prior;
        case 0x22: return XK_Next;        case 0x23: return XK_End;      case 0x24: return XK_Home;
        case 0x25: return XK_Left;        case 0x26: return XK_Up;       case 0x27: return XK_Right;
        case 0x28: return XK_Down;        case 0x2E: return XK_Delete;   case 0x5B: return XK_Super_L;
        case 0x5C: return XK_Super_R;
    }
    return NoSymbol;
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned int flags, uintptr_t extra)
{
    Display *d = X();
    KeyCode k;
    (void)scan; (void)extra;
    if (!d || !(k = XKeysymToKeycode(d, keysym(vk)))) return;
    XTestFakeKeyEvent(d, k, (flags & 2) ? False : True, CurrentTime);   /* KEYEVENTF_KEYUP is 2 */
    XFlush(d);
}

static int down(Display *d, const char keys[32], KeySym s)
{
    KeyCode k = s == NoSymbol ? 0 : XKeysymToKeycode(d, s);
    return k && (keys[k / 8] & (1 << (k % 8)));
}

/* 0x8000 when the key is held now. Shift, Ctrl and Alt count either side. */
short GetAsyncKeyState(int vk)
{
    Display *d = X();
    char keys[32];
    int held;
    if (!d) return 0;
    XQueryKeymap(d, keys);
    held = down(d, keys, keysym((unsigned int)vk));
    if (vk == 0x10) held |= down(d, keys, XK_Shift_R);
    if (vk == 0x11) held |= down(d, keys, XK_Control_R);
    if (vk == 0x12) held |= down(d, keys, XK_Alt_R);
    return held ? (short)0x8000 : 0;
}

/* A mouse button through XTEST, at the pointer's place (MOUSEEVENTF_LEFTDOWN 2, LEFTUP 4). */
void mouse_event(unsigned int flags, unsigned int dx, unsigned int dy, unsigned int data, uintptr_t extra)
{
    Display *d = X();
    (void)dx; (void)dy; (void)data; (void)extra;
    if (!d) return;
    if (flags & 2) XTestFakeButtonEvent(d, 1, True, CurrentTime);
    if (flags & 4) XTestFakeButtonEvent(d, 1, False, CurrentTime);
    XFlush(d);
}

/* ---- gdi32: a rounded rectangle region ----
 * Mono's Region.FromHrgn takes the handle as a libgdiplus region, so the region is made there:
 * a path of four corner arcs (w and h are the corners' ellipse sizes, as Windows takes them). */
typedef int (*CreatePath)(int, void **);
typedef int (*AddArc)(void *, float, float, float, float, float, float);
typedef int (*Close)(void *);
typedef int (*RegionPath)(void *, void **);
typedef int (*DeletePath)(void *);

void *CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h)
{
    void *path = 0, *region = 0;
    CreatePath create = (CreatePath)gdiplus("GdipCreatePath");
    AddArc arc = (AddArc)gdiplus("GdipAddPathArc");
    Close close = (Close)gdiplus("GdipClosePathFigure");
    RegionPath make = (RegionPath)gdiplus("GdipCreateRegionPath");
    DeletePath drop = (DeletePath)gdiplus("GdipDeletePath");
    if (!create || !arc || !close || !make || !drop || create(0, &path) != 0) return 0;
    float W = w > x2 - x1 ? x2 - x1 : w, H = h > y2 - y1 ? y2 - y1 : h;
    arc(path, x1, y1, W, H, 180, 90);
    arc(path, x2 - W, y1, W, H, 270, 90);
    arc(path, x2 - W, y2 - H, W, H, 0, 90);
    arc(path, x1, y2 - H, W, H, 90, 90);
    close(path);
    make(path, &region);
    drop(path);
    if (region) {
        made_region *made = malloc(sizeof(made_region));
        made->region = region;
        made->next = regions;
        regions = made;
    }
    return region;
}

/* ---- ole32, kernel32 ---- */
int CoInitializeEx(void *reserved, int flags) { (void)reserved; (void)flags; return 0; }
void CoUninitialize(void) { }
void RtlMoveMemory(void *dest, const void *src, size_t count) { memmove(dest, src, count); }

/* ---- Media Foundation: mfplat, mfreadwrite ----
 * The objects Media.cs reaches through their vtables, at the slots it uses: attributes (a media
 * type), a memory buffer, a sample and a sink writer. The sink writer hands the RGB32 frames, at
 * their sample times, to ffmpeg, which encodes them into the H.264 .mp4 at the writer's path. */
#define E_FAIL ((int)0x80004005)
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct Obj { void **vtbl; int refs; void (*free)(struct Obj *); } Obj;

static int QueryInterface(Obj *o, const GUID *iid, void **out) { (void)iid; o->refs++; *out = o; return 0; }
static uint32_t AddRef(Obj *o) { return ++o->refs; }
static uint32_t Release(Obj *o)
{
    int left = --o->refs;
    if (left <= 0) { if (o->free) o->free(o); free(o); }
    return left < 0 ? 0 : left;
}
static int Unsupported(void) { return E_FAIL; }

static void **Table(void)
{
    void **t = calloc(64, sizeof(void *));
    for (int i = 0; i < 64; i++) t[i] = (void *)Unsupported;
    t[0] = (void *)QueryInterface; t[1] = (void *)AddRef; t[2] = (void *)Release;
    return t;
}

/* A media type keeps what the writer needs of it: the frame size and rate, and the bitrate. */
typedef struct { Obj o; uint64_t size, rate; uint32_t bitrate; } Type;
static const uint8_t FRAME_SIZE[4] = { 0x3d, 0xc3, 0x52, 0x16 }, FRAME_RATE[4] = { 0xe8, 0xa2, 0x59, 0xc4 }, BITRATE[4] = { 0x24, 0x26, 0x33, 0x20 };
static int Is(const GUID *k, const uint8_t first[4]) { uint32_t v = (uint32_t)first[0] | first[1] << 8 | first[2] << 16 | (uint32_t)first[3] << 24; return k->a == v; }
static int SetUINT32(Type *t, const GUID *k, uint32_t v) { if (Is(k, BITRATE)) t->bitrate = v; return 0; }
static int SetUINT64(Type *t, const GUID *k, uint64_t v) { if (Is(k, FRAME_SIZE)) t->size = v; else if (Is(k, FRAME_RATE)) t->rate = v; return 0; }
static int SetGUID(Type *t, const GUID *k, const GUID *v) { (void)t; (void)k; (void)v; return 0; }

int MFStartup(int version, int flags) { (void)version; (void)flags; return 0; }
int MFShutdown(void) { return 0; }

int MFCreateMediaType(void **out)
{
    static void **vt;
    if (!vt) { vt = Table(); vt[21] = (void *)SetUINT32; vt[22] = (void *)SetUINT64; vt[24] = (void *)SetGUID; }
    Type *t = calloc(1, sizeof(Type));
    t->o.vtbl = vt; t->o.refs = 1;
    *out = t;
    return 0;
}

typedef struct { Obj o; uint8_t *data; int max, length; } Buffer;
static int Lock(Buffer *b, uint8_t **data, int *max, int *cur) { *data = b->data; if (max) *max = b->max; if (cur) *cur = b->length; return 0; }
static int Unlock(Buffer *b) { (void)b; return 0; }
static int SetCurrentLength(Buffer *b, int n) { if (n > b->max) return E_FAIL; b->length = n; return 0; }
static void FreeBuffer(Obj *o) { free(((Buffer *)o)->data); }

int MFCreateMemoryBuffer(int length, void **out)
{
    static void **vt;
    if (!vt) { vt = Table(); vt[3] = (void *)Lock; vt[4] = (void *)Unlock; vt[6] = (void *)SetCurrentLength; }
    Buffer *b = calloc(1, sizeof(Buffer));
    b->o.vtbl = vt; b->o.refs = 1; b->o.free = FreeBuffer;
    b->data = malloc(length > 0 ? length : 1); b->max = length;
    *out = b;
    return 0;
}

typedef struct { Obj o; int64_t time, duration; Buffer *buffer; } Sample;
static int SetSampleTime(Sample *s, int64_t t) { s->time = t; return 0; }
static int SetSampleDuration(Sample *s, int64_t d) { s->duration = d; return 0; }
static int AddBuffer(Sample *s, Buffer *b) { if (s->buffer) return E_FAIL; s->buffer = b; AddRef(&b->o); return 0; }
static void FreeSample(Obj *o) { Sample *s = (Sample *)o; if (s->buffer) Release(&s->buffer->o); }

int MFCreateSample(void **out)
{
    static void **vt;
    if (!vt) { vt = Table(); vt[36] = (void *)SetSampleTime; vt[38] = (void *)SetSampleDuration; vt[42] = (void *)AddBuffer; }
    Sample *s = calloc(1, sizeof(Sample));
    s->o.vtbl = vt; s->o.refs = 1; s->o.free = FreeSample;
    *out = s;
    return 0;
}

typedef struct { Obj o; char path[4096]; int w, h, fps, bitrate; FILE *pipe; pid_t pid; int64_t next; uint8_t *last; int frame; } Writer;

static int AddStream(Writer *wr, Type *t, int *index)
{
    wr->w = (int)(t->size >> 32); wr->h = (int)(t->size & 0xffffffff);
    wr->fps = (int)(t->rate >> 32) / ((t->rate & 0xffffffff) ? (int)(t->rate & 0xffffffff) : 1);
    wr->bitrate = (int)t->bitrate;
    *index = 0;
    return wr->w > 0 && wr->h > 0 && wr->fps > 0 ? 0 : E_FAIL;
}
static int SetInputMediaType(Writer *wr, int index, Type *t, void *params) { (void)wr; (void)t; (void)params; return index == 0 ? 0 : E_FAIL; }

/* ffmpeg reads raw BGRX frames from a pipe at the stream's rate. */
static int BeginWriting(Writer *wr)
{
    int fd[2];
    char size[32], rate[16], bits[16];
    if (pipe(fd) != 0) return E_FAIL;
    snprintf(size, sizeof size, "%dx%d", wr->w, wr->h);
    snprintf(rate, sizeof rate, "%d", wr->fps);
    snprintf(bits, sizeof bits, "%d", wr->bitrate > 0 ? wr->bitrate : 4000000);
    wr->pid = fork();
    if (wr->pid < 0) { close(fd[0]); close(fd[1]); return E_FAIL; }
    if (wr->pid == 0) {
        dup2(fd[0], 0);
        /* Only the frames' pipe goes with it: the program's other open files and pipes stay
         * the program's own, so nobody waiting on them waits for the encoder too. */
        for (int i = 3; i < 4096; i++) close(i);
        execlp("ffmpeg", "ffmpeg", "-y", "-loglevel", "error", "-f", "rawvideo", "-pix_fmt", "bgr0", "-s", size, "-r", rate, "-i", "-",
               "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p", "-b:v", bits, "-movflags", "+faststart", wr->path, (char *)0);
        _exit(127);
    }
    close(fd[0]);
    signal(SIGPIPE, SIG_IGN);
    wr->pipe = fdopen(fd[1], "w");
    wr->frame = wr->w * wr->h * 4;
    wr->last = calloc(1, wr->frame);
    return wr->pipe ? 0 : E_FAIL;
}

/* Frame n belongs at n / fps seconds. A gap in the sample times (frames the recorder skipped)
 * repeats the frame before it, so the video keeps time. */
static int WriteSample(Writer *wr, int index, Sample *s)
{
    int64_t span = 10000000LL / wr->fps, n;
    if (!wr->pipe || index != 0 || !s->buffer || s->buffer->length < wr->frame) return E_FAIL;
    n = (s->time + span / 2) / span;
    for (; wr->next < n; wr->next++) if (fwrite(wr->last, 1, wr->frame, wr->pipe) != (size_t)wr->frame) return E_FAIL;
    if (n < wr->next) return 0;   /* a frame for a time already written */
    memcpy(wr->last, s->buffer->data, wr->frame);
    if (fwrite(wr->last, 1, wr->frame, wr->pipe) != (size_t)wr->frame) return E_FAIL;
    wr->next = n + 1;
    return 0;
}

static int Finalize(Writer *wr)
{
    int status = 0;
    if (!wr->pipe) return E_FAIL;
    fclose(wr->pipe); wr->pipe = 0;
    if (waitpid(wr->pid, &status, 0) < 0 || !WIFEXITED(status) || WEXITSTATUS(status) != 0) return E_FAIL;
    return 0;
}

static void FreeWriter(Obj *o)
{
    Writer *wr = (Writer *)o;
    if (wr->pipe) { fclose(wr->pipe); waitpid(wr->pid, 0, 0); }
    free(wr->last);
}

int MFCreateSinkWriterFromURL(const uint16_t *url, void *stream, void *attributes, void **out)
{
    static void **vt;
    Writer *wr;
    size_t n = 0;
    (void)stream; (void)attributes;
    if (!vt) { vt = Table(); vt[3] = (void *)AddStream; vt[4] = (void *)SetInputMediaType; vt[5] = (void *)BeginWriting; vt[6] = (void *)WriteSample; vt[11] = (void *)Finalize; }
    wr = calloc(1, sizeof(Writer));
    wr->o.vtbl = vt; wr->o.refs = 1; wr->o.free = FreeWriter;
    /* The path comes as UTF-16; it goes to ffmpeg as UTF-8. */
    for (const uint16_t *p = url; *p && n < sizeof wr->path - 5; p++) {
        uint32_t c = *p;
        if (c >= 0xD800 && c < 0xDC00 && p[1]) { c = 0x10000 + ((c - 0xD800) << 10) + (p[1] - 0xDC00); p++; }
        if (c < 0x80) wr->path[n++] = (char)c;
        else if (c < 0x800) { wr->path[n++] = 0xC0 | (c >> 6); wr->path[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { wr->path[n++] = 0xE0 | (c >> 12); wr->path[n++] = 0x80 | ((c >> 6) & 63); wr->path[n++] = 0x80 | (c & 63); }
        else { wr->path[n++] = 0xF0 | (c >> 18); wr->path[n++] = 0x80 | ((c >> 12) & 63); wr->path[n++] = 0x80 | ((c >> 6) & 63); wr->path[n++] = 0x80 | (c & 63); }
    }
    wr->path[n] = 0;
    *out = wr;
    return n > 0 ? 0 : E_FAIL;
}

/* ---- user32: a window's region ----
 * The window keeps only the region's area on screen (the X Shape extension); outside it, what
 * lies behind shows through. The region is a libgdiplus one, as Mono's Region.GetHrgn gives. */
typedef struct { float x, y, w, h; } RectF;
typedef int (*CreateMatrix)(void **);
typedef int (*DeleteMatrix)(void *);
typedef int (*ScansCount)(void *, unsigned int *, void *);
typedef int (*Scans)(void *, RectF *, int *, void *);

int SetWindowRgn(void *hwnd, void *rgn, int redraw)
{
    Display *d = X();
    void *m = 0;
    unsigned int count = 0;
    int got = 0;
    Window w;
    (void)redraw;
    if (!d || !rgn || !(w = top_level(d, (Window)hwnd))) return 0;
    CreateMatrix matrix = (CreateMatrix)gdiplus("GdipCreateMatrix");
    DeleteMatrix drop = (DeleteMatrix)gdiplus("GdipDeleteMatrix");
    ScansCount counted = (ScansCount)gdiplus("GdipGetRegionScansCount");
    Scans scans = (Scans)gdiplus("GdipGetRegionScans");
    if (!matrix || !drop || !counted || !scans || matrix(&m) != 0) return 0;
    if (counted(rgn, &count, m) == 0 && count > 0) {
        RectF *r = malloc(count * sizeof(RectF));
        XRectangle *x = malloc(count * sizeof(XRectangle));
        if (scans(rgn, r, &got, m) == 0) {
            for (int i = 0; i < got; i++) { x[i].x = (short)r[i].x; x[i].y = (short)r[i].y; x[i].width = (unsigned short)r[i].w; x[i].height = (unsigned short)r[i].h; }
            XShapeCombineRectangles(d, w, ShapeBounding, 0, 0, x, got, ShapeSet, Unsorted);
            XFlush(d);
        }
        free(r); free(x);
    }
    drop(m);
    return got > 0;
}
