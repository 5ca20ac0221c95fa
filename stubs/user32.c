/*
 * Stand-in for user32.dll (the Windows window manager calls) on X11, built as libuser32.so: the
 * entry points TrayDock's Native class declares (and DocSupport's DestroyIcon), done on real X
 * windows through Xlib and the X-Resource extension. An HWND is an X window id.
 * - Top-level windows are the children of the root. Calls that act on a whole window (show,
 *   move, placement, extended style, foreground, the caption drag) act on the top-level ancestor
 *   of the handle they get: a WinForms Control.Handle is the client child of its top-level.
 * - Title = _NET_WM_NAME or WM_NAME, class = WM_CLASS class, pid by XResQueryClientIds,
 *   visible = viewable, hide/show = unmap/map, owner = WM_TRANSIENT_FOR, foreground = input focus.
 * - The extended style (_WIN32_EXSTYLE) and the minimized/maximized state with the normal
 *   rectangle (_WIN32_SHOWSTATE) are kept in properties of the top-level window.
 * - PostMessage/SendMessage reach a WinForms window as a ClientMessage "_SWF_PostMessageAtom"
 *   (data.l = hwnd, msg, wParam, lParam); a top-level is reached through its client child.
 *   SendMessage(WM_NCLBUTTONDOWN, HTCAPTION) moves the window with the pointer while button 1 is
 *   down, then posts WM_EXITSIZEMOVE.
 * - GetKeyState reads the server's keyboard (XQueryKeymap); the Windows keys are Super_L/Super_R.
 * - RegisterHotKey grabs the key on the root on a connection of its own (fails when another
 *   client holds it); a listener thread posts WM_HOTKEY (wParam = id) to the window.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef struct { int x, y; } POINT;
typedef struct { int l, t, r, b; } RECT;
typedef struct { int length, flags, showCmd; POINT ptMin, ptMax; RECT rcNormal; } WINDOWPLACEMENT;
typedef BOOL (*ENUMPROC)(intptr_t h, intptr_t l);

#define WM_NCLBUTTONDOWN 0x00A1
#define WM_EXITSIZEMOVE 0x0232
#define WM_HOTKEY 0x0312
#define HTCAPTION 2
#define GWL_EXSTYLE (-20)

static pthread_mutex_t mu;
static Display *dpy;        /* the program's calls */
static Display *hkdpy;      /* hotkey grabs and their listener */
static Window root;
static int xerr;
static XErrorHandler chain;

static int on_error(Display *d, XErrorEvent *e) {
    if (d == dpy || d == hkdpy) { xerr = e->error_code; return 0; }
    return chain ? chain(d, e) : 0;
}

__attribute__((constructor)) static void init(void) {
    pthread_mutexattr_t a;
    XInitThreads();
    pthread_mutexattr_init(&a);
    pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&mu, &a);
}

static int lock(void) {
    XErrorHandler old;
    pthread_mutex_lock(&mu);
    old = XSetErrorHandler(on_error);   /* keep ours in front of whatever the program set */
    if (old != on_error) chain = old;
    if (!dpy && (dpy = XOpenDisplay(NULL))) root = DefaultRootWindow(dpy);
    if (!dpy) { pthread_mutex_unlock(&mu); return 0; }
    return 1;
}
static void unlock(void) { pthread_mutex_unlock(&mu); }

static Window W(intptr_t h) { return (h > 0 && h <= 0xFFFFFFFFL) ? (Window)h : 0; }

static Window parent_of(Window w) {
    Window r, p = 0, *kids = NULL; unsigned n;
    if (!w || !XQueryTree(dpy, w, &r, &p, &kids, &n)) return 0;
    if (kids) XFree(kids);
    return p;
}
/* the ancestor that is a child of the root (the window itself when it is one) */
static Window toplevel(Window w) {
    for (int i = 0; i < 64 && w && w != root; i++) {
        Window p = parent_of(w);
        if (p == root) return w;
        w = p;
    }
    return 0;
}
static int viewable(Window w) {
    XWindowAttributes a;
    return w && XGetWindowAttributes(dpy, w, &a) && a.map_state == IsViewable;
}

/* ---- text ---- */
static char *title_utf8(Window w) {
    Atom type; int fmt; unsigned long n, after; unsigned char *p = NULL;
    XTextProperty tp; char **list; int cnt;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 4096, False,
            XInternAtom(dpy, "UTF8_STRING", False), &type, &fmt, &n, &after, &p) == Success && p && n) {
        char *s = strdup((char *)p); XFree(p); return s;
    }
    if (p) XFree(p);
    if (!XGetWMName(dpy, w, &tp)) return NULL;
    char *s = NULL;
    if (Xutf8TextPropertyToTextList(dpy, &tp, &list, &cnt) >= Success && cnt > 0) {
        s = strdup(list[0]); XFreeStringList(list);
    }
    XFree(tp.value);
    return s;
}
static char *class_utf8(Window w) {
    XClassHint ch = { 0, 0 };
    char *s = NULL;
    if (!XGetClassHint(dpy, w, &ch)) return NULL;
    if (ch.res_class) s = strdup(ch.res_class);
    if (ch.res_name) XFree(ch.res_name);
    if (ch.res_class) XFree(ch.res_class);
    return s;
}
/* UTF-8 -> UTF-16 into out[max] (NUL-terminated when max > 0); returns the units the whole text needs */
static int to_utf16(const char *s, WCHAR *out, int max) {
    const unsigned char *p = (const unsigned char *)s;
    int n = 0, w = 0;
    while (p && *p) {
        uint32_t c = *p++; int more = 0;
        if (c >= 0xF0) { c &= 7; more = 3; } else if (c >= 0xE0) { c &= 15; more = 2; } else if (c >= 0xC0) { c &= 31; more = 1; }
        while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        int units = c >= 0x10000 ? 2 : 1;
        if (out && w == n && n + units < max) {
            if (units == 2) { out[w++] = 0xD800 | ((c - 0x10000) >> 10); out[w++] = 0xDC00 | (c & 0x3FF); }
            else out[w++] = c;
        }
        n += units;
    }
    if (out && max > 0) out[w] = 0;
    return n;
}
static char *from_utf16(const WCHAR *s) {
    size_t n = 0; while (s[n]) n++;
    char *o = malloc(n * 3 + 1), *q = o;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *q++ = c;
        else if (c < 0x800) { *q++ = 0xC0 | (c >> 6); *q++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *q++ = 0xE0 | (c >> 12); *q++ = 0x80 | ((c >> 6) & 63); *q++ = 0x80 | (c & 63); }
        else { *q++ = 0xF0 | (c >> 18); *q++ = 0x80 | ((c >> 12) & 63); *q++ = 0x80 | ((c >> 6) & 63); *q++ = 0x80 | (c & 63); }
    }
    *q = 0;
    return o;
}
static int copy_out(char *s, WCHAR *buf, int max) {
    int n = 0;
    if (buf && max > 0) { to_utf16(s ? s : "", buf, max); while (buf[n]) n++; }
    free(s);
    return n;
}

/* ---- window lists ---- */
BOOL EnumWindows(ENUMPROC cb, intptr_t l) {
    Window r, p, *kids = NULL, *copy; unsigned n = 0;
    if (!cb || !lock()) return 0;
    XQueryTree(dpy, root, &r, &p, &kids, &n);
    copy = malloc((n + 1) * sizeof(Window));
    if (kids) { memcpy(copy, kids, n * sizeof(Window)); XFree(kids); }
    unlock();
    for (unsigned i = n; i-- > 0;) if (!cb((intptr_t)copy[i], l)) break;   /* top of the stack first */
    free(copy);
    return 1;
}

BOOL IsWindow(intptr_t h) {
    XWindowAttributes a; BOOL ok;
    if (!W(h) || !lock()) return 0;
    ok = XGetWindowAttributes(dpy, W(h), &a) != 0;
    unlock();
    return ok;
}
BOOL IsWindowVisible(intptr_t h) {
    BOOL ok;
    if (!lock()) return 0;
    ok = viewable(W(h));
    unlock();
    return ok;
}

int GetWindowTextLengthW(intptr_t h) {
    int n = 0; char *s;
    if (!W(h) || !lock()) return 0;
    s = title_utf8(W(h));
    unlock();
    if (s) { n = to_utf16(s, NULL, 0); free(s); }
    return n;
}
int GetWindowTextW(intptr_t h, WCHAR *buf, int max) {
    char *s;
    if (!W(h) || !lock()) { if (buf && max > 0) buf[0] = 0; return 0; }
    s = title_utf8(W(h));
    unlock();
    return copy_out(s, buf, max);
}
int GetClassNameW(intptr_t h, WCHAR *buf, int max) {
    char *s;
    if (!W(h) || !lock()) { if (buf && max > 0) buf[0] = 0; return 0; }
    s = class_utf8(W(h));
    unlock();
    return copy_out(s, buf, max);
}

/* the owning client's pid (the main thread id on Linux is the pid) */
uint32_t GetWindowThreadProcessId(intptr_t h, uint32_t *pid) {
    XResClientIdSpec spec; XResClientIdValue *ids = NULL; long num = 0; pid_t p = -1;
    if (pid) *pid = 0;
    if (!W(h) || !lock()) return 0;
    spec.client = W(h); spec.mask = XRES_CLIENT_ID_PID_MASK;
    xerr = 0;
    if (XResQueryClientIds(dpy, 1, &spec, &num, &ids) == Success && !xerr) {
        for (long i = 0; i < num && p < 0; i++) p = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(num, ids);
    }
    unlock();
    if (p <= 0) return 0;
    if (pid) *pid = p;
    return p;
}

/* ---- extended style and show state (properties of the top-level) ---- */
static Atom A(const char *n) { return XInternAtom(dpy, n, False); }
static int get_longs(Window t, const char *name, long *v, int cnt) {
    Atom type; int fmt; unsigned long n = 0, after; unsigned char *p = NULL;
    int ok = XGetWindowProperty(dpy, t, A(name), 0, cnt, False, XA_CARDINAL, &type, &fmt, &n, &after, &p) == Success
             && p && fmt == 32 && (int)n == cnt;
    if (ok) memcpy(v, p, cnt * sizeof(long));
    if (p) XFree(p);
    return ok;
}
static void put_longs(Window t, const char *name, long *v, int cnt) {
    XChangeProperty(dpy, t, A(name), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)v, cnt);
}

int GetWindowLongW(intptr_t h, int idx) {
    long v = 0; Window t;
    if (idx != GWL_EXSTYLE || !lock()) return 0;
    t = toplevel(W(h));
    if (t && !get_longs(t, "_WIN32_EXSTYLE", &v, 1)) v = 0;
    unlock();
    return (int)v;
}
int SetWindowLongW(intptr_t h, int idx, int val) {
    long old = 0, v = (uint32_t)val; Window t;
    if (idx != GWL_EXSTYLE || !lock()) return 0;
    xerr = 0;
    t = toplevel(W(h));
    if (t) {
        get_longs(t, "_WIN32_EXSTYLE", &old, 1);
        put_longs(t, "_WIN32_EXSTYLE", &v, 1);
        XSync(dpy, False);
    }
    if (!t || xerr) old = 0;
    unlock();
    return (int)old;
}

/* outer rectangle in root coordinates */
static int get_rect(Window w, RECT *r) {
    XWindowAttributes a; Window c; int x, y;
    if (!w || !XGetWindowAttributes(dpy, w, &a)) return 0;
    if (!XTranslateCoordinates(dpy, w, root, 0, 0, &x, &y, &c)) return 0;
    r->l = x - a.border_width; r->t = y - a.border_width;
    r->r = x + a.width + a.border_width; r->b = y + a.height + a.border_width;
    return 1;
}
static void set_rect(Window t, int x, int y, int w, int h) {
    XWindowAttributes a;
    if (!XGetWindowAttributes(dpy, t, &a)) return;
    w -= 2 * a.border_width; h -= 2 * a.border_width;
    XMoveResizeWindow(dpy, t, x, y, w > 0 ? w : 1, h > 0 ? h : 1);
}
static void activate(Window t) {
    XRaiseWindow(dpy, t);
    if (viewable(t)) XSetInputFocus(dpy, t, RevertToParent, CurrentTime);
}

/* _WIN32_SHOWSTATE: { 0 normal / 1 minimized / 2 maximized, normal x, y, w, h } */
static void save_normal(Window t, long *st, long state) {
    RECT r;
    if (st[0] == 0 && get_rect(t, &r)) { st[1] = r.l; st[2] = r.t; st[3] = r.r - r.l; st[4] = r.b - r.t; }
    st[0] = state;
    put_longs(t, "_WIN32_SHOWSTATE", st, 5);
}
static BOOL do_show(Window t, int cmd) {
    long st[5] = { 0, 0, 0, 0, 0 };
    BOOL was = viewable(t);
    get_longs(t, "_WIN32_SHOWSTATE", st, 5);
    switch (cmd) {
    case 0: XUnmapWindow(dpy, t); break;                                    /* SW_HIDE */
    case 2: case 6: case 7: case 11:                                        /* minimized */
        save_normal(t, st, 1); XMapWindow(dpy, t); break;
    case 3:                                                                 /* SW_(SHOW)MAXIMIZE(D) */
        save_normal(t, st, 2);
        set_rect(t, 0, 0, DisplayWidth(dpy, DefaultScreen(dpy)), DisplayHeight(dpy, DefaultScreen(dpy)));
        XMapWindow(dpy, t); activate(t); break;
    case 1: case 4: case 9: case 10:                                        /* normal size and place */
        if (st[0] != 0) { st[0] = 0; put_longs(t, "_WIN32_SHOWSTATE", st, 5); if (st[3] > 0) set_rect(t, st[1], st[2], st[3], st[4]); }
        XMapWindow(dpy, t);
        if (cmd != 4) activate(t);
        break;
    default: XMapWindow(dpy, t); if (cmd == 5) activate(t); break;         /* SW_SHOW, SW_SHOWNA */
    }
    XSync(dpy, False);
    return was;
}

BOOL IsIconic(intptr_t h) {
    long st[5]; BOOL r;
    if (!lock()) return 0;
    r = get_longs(toplevel(W(h)), "_WIN32_SHOWSTATE", st, 5) && st[0] == 1;
    unlock();
    return r;
}
BOOL ShowWindow(intptr_t h, int cmd) {
    Window t; BOOL r = 0;
    if (!lock()) return 0;
    if ((t = toplevel(W(h)))) r = do_show(t, cmd);
    unlock();
    return r;
}
BOOL GetWindowRect(intptr_t h, RECT *r) {
    BOOL ok;
    if (!r || !lock()) return 0;
    ok = get_rect(W(h), r);
    unlock();
    return ok;
}
BOOL GetWindowPlacement(intptr_t h, WINDOWPLACEMENT *wp) {
    long st[5] = { 0, 0, 0, 0, 0 }; RECT r; Window t; BOOL ok = 0;
    if (!wp || !lock()) return 0;
    if ((t = toplevel(W(h))) && get_rect(t, &r)) {
        get_longs(t, "_WIN32_SHOWSTATE", st, 5);
        if (st[0] != 0) { r.l = st[1]; r.t = st[2]; r.r = st[1] + st[3]; r.b = st[2] + st[4]; }
        wp->length = sizeof *wp; wp->flags = 0;
        wp->showCmd = st[0] == 1 ? 2 : st[0] == 2 ? 3 : 1;
        wp->ptMin.x = wp->ptMin.y = wp->ptMax.x = wp->ptMax.y = -1;
        wp->rcNormal = r;
        ok = 1;
    }
    unlock();
    return ok;
}
BOOL SetWindowPlacement(intptr_t h, const WINDOWPLACEMENT *wp) {
    long st[5] = { 0, 0, 0, 0, 0 }; Window t; BOOL ok = 0;
    if (!wp || !lock()) return 0;
    if ((t = toplevel(W(h)))) {
        const RECT *r = &wp->rcNormal;
        get_longs(t, "_WIN32_SHOWSTATE", st, 5);
        st[1] = r->l; st[2] = r->t; st[3] = r->r - r->l; st[4] = r->b - r->t;
        if (st[0] == 0) set_rect(t, r->l, r->t, st[3], st[4]);   /* normal now: place it */
        put_longs(t, "_WIN32_SHOWSTATE", st, 5);                  /* min/max: the place to return to */
        do_show(t, wp->showCmd);
        ok = !xerr;
    }
    unlock();
    return ok;
}

BOOL SetWindowPos(intptr_t h, intptr_t after, int x, int y, int cx, int cy, unsigned flags) {
    Window t; RECT r; BOOL ok = 0;
    if (!lock()) return 0;
    xerr = 0;
    if ((t = toplevel(W(h))) && get_rect(t, &r)) {
        if ((flags & 3) != 3)   /* SWP_NOSIZE 1, SWP_NOMOVE 2 */
            set_rect(t, flags & 2 ? r.l : x, flags & 2 ? r.t : y, flags & 1 ? r.r - r.l : cx, flags & 1 ? r.b - r.t : cy);
        if (!(flags & 4)) {     /* SWP_NOZORDER */
            Window s = after > 1 ? toplevel(W(after)) : 0;
            if (after == 1) XLowerWindow(dpy, t);                      /* HWND_BOTTOM */
            else if (s && s != t) { XWindowChanges c; c.sibling = s; c.stack_mode = Below; XConfigureWindow(dpy, t, CWSibling | CWStackMode, &c); }
            else XRaiseWindow(dpy, t);                                 /* HWND_TOP, HWND_(NO)TOPMOST */
        }
        if (flags & 0x40) XMapWindow(dpy, t);     /* SWP_SHOWWINDOW */
        if (flags & 0x80) XUnmapWindow(dpy, t);   /* SWP_HIDEWINDOW */
        if (!(flags & 0x10)) activate(t);         /* SWP_NOACTIVATE */
        XSync(dpy, False);
        ok = !xerr;
    }
    unlock();
    return ok;
}

/* GW_HWNDFIRST 0, GW_HWNDLAST 1, GW_HWNDNEXT 2 (below), GW_HWNDPREV 3 (above), GW_OWNER 4, GW_CHILD 5 */
intptr_t GetWindow(intptr_t h, unsigned cmd) {
    Window w = W(h), res = 0, r, p, *kids = NULL; unsigned n = 0;
    if (!w || !lock()) return 0;
    if (cmd == 4) {
        Window t = toplevel(w), o = 0;
        if (t && XGetTransientForHint(dpy, t, &o) && o && o != root) res = toplevel(o);
    } else if (cmd <= 5 && XQueryTree(dpy, cmd == 5 ? w : parent_of(w), &r, &p, &kids, &n) && n) {
        unsigned i = 0;                                       /* XQueryTree lists bottom to top */
        while (cmd != 5 && i < n && kids[i] != w) i++;
        if (cmd == 0 || cmd == 5) res = kids[n - 1];
        else if (cmd == 1) res = kids[0];
        else if (i < n && cmd == 2 && i > 0) res = kids[i - 1];
        else if (i < n && cmd == 3 && i + 1 < n) res = kids[i + 1];
    }
    if (kids) XFree(kids);
    unlock();
    return res;
}

/* GA_PARENT 1, GA_ROOT 2, GA_ROOTOWNER 3 */
intptr_t GetAncestor(intptr_t h, unsigned flags) {
    Window w = W(h), res = 0, o;
    if (!w || !lock()) return 0;
    if (w != root) {
        if (flags == 1) res = parent_of(w);
        else if (flags == 2 || flags == 3) res = toplevel(w);
        for (int i = 0; flags == 3 && res && i < 16 && XGetTransientForHint(dpy, res, &o) && o && o != root; i++) res = toplevel(o);
    }
    unlock();
    return res;
}
intptr_t WindowFromPoint(POINT pt) {
    Window w = root, c = 0; int x, y;
    if (!lock()) return 0;
    while (XTranslateCoordinates(dpy, root, w, pt.x, pt.y, &x, &y, &c) && c) w = c;   /* deepest viewable */
    unlock();
    return w == root ? 0 : (intptr_t)w;
}

BOOL SetForegroundWindow(intptr_t h) {
    Window t; BOOL ok = 0;
    if (!lock()) return 0;
    xerr = 0;
    if ((t = toplevel(W(h))) && viewable(t)) { activate(t); XSync(dpy, False); ok = !xerr; }
    unlock();
    return ok;
}
intptr_t GetForegroundWindow(void) {
    Window f = 0; int rev; intptr_t res = 0;
    if (!lock()) return 0;
    XGetInputFocus(dpy, &f, &rev);
    if (f != None && f != PointerRoot) res = toplevel(f);
    unlock();
    return res;
}
/* a top-level window by title and/or class; hidden ones count too */
intptr_t FindWindowW(const WCHAR *cls, const WCHAR *title) {
    Window r, p, *kids = NULL; unsigned n = 0; intptr_t res = 0;
    char *c = cls ? from_utf16(cls) : NULL, *t = title ? from_utf16(title) : NULL;
    if (lock()) {
        XQueryTree(dpy, root, &r, &p, &kids, &n);
        for (unsigned i = n; i-- > 0 && !res;) {
            char *wt = t ? title_utf8(kids[i]) : NULL, *wc = c ? class_utf8(kids[i]) : NULL;
            if ((!t || (wt && !strcmp(wt, t))) && (!c || (wc && !strcmp(wc, c)))) res = kids[i];
            free(wt); free(wc);
        }
        if (kids) XFree(kids);
        unlock();
    }
    free(c); free(t);
    return res;
}

/* ---- messages ---- */
static BOOL post(Window w, long msg, long wp, long lp) {
    Window r, p, *kids = NULL; unsigned n = 0; XEvent e;
    if (!w) return 0;
    xerr = 0;
    if (parent_of(w) == root && XQueryTree(dpy, w, &r, &p, &kids, &n) && n) w = kids[0];   /* the client child */
    if (kids) XFree(kids);
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = w;
    e.xclient.message_type = A("_SWF_PostMessageAtom");
    e.xclient.format = 32;
    e.xclient.data.l[0] = w; e.xclient.data.l[1] = msg; e.xclient.data.l[2] = wp; e.xclient.data.l[3] = lp;
    XSendEvent(dpy, w, False, NoEventMask, &e);
    XSync(dpy, False);
    return !xerr;
}
BOOL PostMessageW(intptr_t h, unsigned msg, intptr_t wp, intptr_t lp) {
    BOOL ok;
    if (!lock()) return 0;
    ok = post(W(h), msg, wp, lp);
    unlock();
    return ok;
}
/* cross-process delivery is asynchronous here; the caption drag runs its move loop inline */
intptr_t SendMessageW(intptr_t h, unsigned msg, intptr_t wp, intptr_t lp) {
    Window t, rr, cr; int sx, sy, px, py, wx, wy; unsigned mask = 0; RECT r;
    if (!lock()) return 0;
    if (msg == WM_NCLBUTTONDOWN && wp == HTCAPTION && (t = toplevel(W(h))) && get_rect(t, &r)) {
        XQueryPointer(dpy, root, &rr, &cr, &sx, &sy, &wx, &wy, &mask);
        while (mask & Button1Mask) {
            if (!XQueryPointer(dpy, root, &rr, &cr, &px, &py, &wx, &wy, &mask)) break;
            XMoveWindow(dpy, t, r.l + px - sx, r.t + py - sy);
            XSync(dpy, False);
            unlock(); usleep(10000);
            if (!lock()) return 0;
        }
        post(W(h), WM_EXITSIZEMOVE, 0, 0);
    } else post(W(h), msg, wp, lp);
    unlock();
    return 0;
}
/* drops a pointer grab held by this connection (the move loop's side) */
BOOL ReleaseCapture(void) {
    if (!lock()) return 0;
    XUngrabPointer(dpy, CurrentTime);
    XFlush(dpy);
    unlock();
    return 1;
}

/* ---- hotkeys ---- */
typedef struct { Window w; int id; unsigned mods, vk, xmods; KeyCode kc; } HOTKEY;
static HOTKEY hks[128];
static int nhk;
static const unsigned ignored[4] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };   /* CapsLock, NumLock */

static KeySym vk_keysym(unsigned vk) {
    static const struct { unsigned vk; KeySym ks; } t[] = {
        { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return }, { 0x13, XK_Pause }, { 0x1B, XK_Escape },
        { 0x20, XK_space }, { 0x21, XK_Prior }, { 0x22, XK_Next }, { 0x23, XK_End }, { 0x24, XK_Home },
        { 0x25, XK_Left }, { 0x26, XK_Up }, { 0x27, XK_Right }, { 0x28, XK_Down }, { 0x2C, XK_Print },
        { 0x2D, XK_Insert }, { 0x2E, XK_Delete }, { 0x6A, XK_KP_Multiply }, { 0x6B, XK_KP_Add },
        { 0x6D, XK_KP_Subtract }, { 0x6E, XK_KP_Decimal }, { 0x6F, XK_KP_Divide }, { 0xBA, XK_semicolon },
        { 0xBB, XK_equal }, { 0xBC, XK_comma }, { 0xBD, XK_minus }, { 0xBE, XK_period }, { 0xBF, XK_slash },
        { 0xC0, XK_grave }, { 0xDB, XK_bracketleft }, { 0xDC, XK_backslash }, { 0xDD, XK_bracketright },
        { 0xDE, XK_apostrophe }, { 0x5B, XK_Super_L }, { 0x5C, XK_Super_R } };
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    for (unsigned i = 0; i < sizeof t / sizeof t[0]; i++) if (t[i].vk == vk) return t[i].ks;
    return 0;
}

/* bit 15 set while the key is held down on the server's keyboard */
short GetKeyState(int vk) {
    char keys[32]; KeyCode kc = 0; short st = 0;
    KeySym ks = vk_keysym((unsigned)vk);
    if (!ks || !lock()) return 0;
    if ((kc = XKeysymToKeycode(dpy, ks)) && XQueryKeymap(dpy, keys) && (keys[kc >> 3] & (1 << (kc & 7)))) st = (short)0x8000;
    unlock();
    return st;
}

static void *hotkey_listener(void *arg) {
    struct pollfd pf = { ConnectionNumber(hkdpy), POLLIN, 0 };
    (void)arg;
    for (;;) {
        poll(&pf, 1, 200);
        if (!lock()) continue;
        while (XPending(hkdpy)) {
            XEvent e;
            XNextEvent(hkdpy, &e);
            if (e.type != KeyPress) continue;
            unsigned st = e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < nhk; i++)
                if (hks[i].kc == e.xkey.keycode && hks[i].xmods == st)
                    post(hks[i].w, WM_HOTKEY, hks[i].id, (long)(hks[i].vk << 16 | (hks[i].mods & 15)));
        }
        unlock();
    }
    return NULL;
}

BOOL RegisterHotKey(intptr_t h, int id, unsigned mods, unsigned vk) {
    KeySym ks = vk_keysym(vk); KeyCode kc = 0; BOOL ok = 0; pthread_t th;
    unsigned xm = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
    if (!ks || !W(h) || !lock()) return 0;
    if (!hkdpy && (hkdpy = XOpenDisplay(NULL)) && pthread_create(&th, NULL, hotkey_listener, NULL) == 0) pthread_detach(th);
    for (int i = 0; i < nhk; i++)   /* a destroyed window's hotkeys are free again */
        if (!IsWindow(hks[i].w)) { for (int v = 0; v < 4; v++) XUngrabKey(hkdpy, hks[i].kc, hks[i].xmods | ignored[v], DefaultRootWindow(hkdpy)); hks[i--] = hks[--nhk]; }
    if (hkdpy && nhk < 128 && (kc = XKeysymToKeycode(hkdpy, ks))) {
        int taken = 0;
        for (int i = 0; i < nhk; i++) if (hks[i].kc == kc && hks[i].xmods == xm) taken = 1;   /* ours already */
        if (!taken) {
            Window r = DefaultRootWindow(hkdpy);
            xerr = 0;
            for (int v = 0; v < 4; v++) XGrabKey(hkdpy, kc, xm | ignored[v], r, False, GrabModeAsync, GrabModeAsync);
            XSync(hkdpy, False);
            if (xerr) {   /* BadAccess: another client holds the combination */
                for (int v = 0; v < 4; v++) XUngrabKey(hkdpy, kc, xm | ignored[v], r);
                XSync(hkdpy, False);
            } else {
                hks[nhk++] = (HOTKEY){ W(h), id, mods, vk, xm, kc };
                ok = 1;
            }
        }
    }
    unlock();
    return ok;
}
BOOL UnregisterHotKey(intptr_t h, int id) {
    BOOL found = 0;
    if (!lock()) return 0;
    for (int i = 0; i < nhk; i++) {
        if (hks[i].w != W(h) || hks[i].id != id) continue;
        for (int v = 0; v < 4; v++) XUngrabKey(hkdpy, hks[i].kc, hks[i].xmods | ignored[v], DefaultRootWindow(hkdpy));
        hks[i--] = hks[--nhk];
        found = 1;
    }
    if (found) XSync(hkdpy, False);
    unlock();
    return found;
}

/* No icon handles exist on this side (the shell's SHGetFileInfo is not here to hand one out),
 * so every handle is an invalid one, as DestroyIcon reports for a handle it does not know. */
BOOL DestroyIcon(intptr_t icon) {
    (void)icon;
    return 0;
}
