/* Stand-in for the Windows DLL entry points (user32, gdi32, ole32, kernel32, Media Foundation)
 * that the program calls on its jobs' paths, for running under Mono on Linux. Mono reaches it
 * through the <dllmap> entries in TextSnap.exe.config; each entry maps one Windows function here.
 * Built by TextSnap.csproj on Linux: gcc -shared -fPIC -o libtextsnapwin32.so win32.c -lX11 -lXtst -lXRes -ldl */
#include <stdint.h>
#include <string.h>
#include <pthread.h>
#include <unistd.h>
#include <sys/syscall.h>
#include <dlfcn.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/XRes.h>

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
    void *gdip = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
    void *path = 0, *region = 0;
    if (!gdip) gdip = dlopen("libgdiplus.so.0", RTLD_LAZY);
    if (!gdip) return 0;
    CreatePath create = (CreatePath)dlsym(gdip, "GdipCreatePath");
    AddArc arc = (AddArc)dlsym(gdip, "GdipAddPathArc");
    Close close = (Close)dlsym(gdip, "GdipClosePathFigure");
    RegionPath make = (RegionPath)dlsym(gdip, "GdipCreateRegionPath");
    DeletePath drop = (DeletePath)dlsym(gdip, "GdipDeletePath");
    if (!create || !arc || !close || !make || !drop || create(0, &path) != 0) return 0;
    float W = w > x2 - x1 ? x2 - x1 : w, H = h > y2 - y1 ? y2 - y1 : h;
    arc(path, x1, y1, W, H, 180, 90);
    arc(path, x2 - W, y1, W, H, 270, 90);
    arc(path, x2 - W, y2 - H, W, H, 0, 90);
    arc(path, x1, y2 - H, W, H, 90, 90);
    close(path);
    make(path, &region);
    drop(path);
    return region;
}
