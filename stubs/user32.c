/*
 * Stand-in for Windows' user32.dll and kernel32.dll, for running Jigglr under Mono on Linux.
 * It exports exactly the entry points that src/Platform/Native.cs declares, with Windows'
 * signatures, and writes one line per call to standard error: that line shows what Windows would
 * have been told and what came back. The user32 calls do their work on the X display (DISPLAY),
 * through a connection of the stand-in's own, opened on first use: idle time from MIT-SCREEN-SAVER,
 * the window in front and its process from EWMH and X-Resource, input through XTEST, and the
 * shortcut as a key grab on the root window. Mono loads it as libuser32.so; kernel32's
 * SetThreadExecutionState is only found when this library is also in LD_PRELOAD (see stubs/run.sh).
 */
#define _GNU_SOURCE
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/scrnsaver.h>

typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef int BOOL;
typedef void *HWND;

#define ES_CONTINUOUS 0x80000000u
#define MOD_ALT 0x1
#define MOD_CONTROL 0x2
#define MOD_SHIFT 0x4
#define MOD_WIN 0x8
#define MOD_KEYS 0xF
#define VK_SHIFT 0x10
#define VK_CONTROL 0x11
#define VK_MENU 0x12
#define VK_DELETE 0x2E
#define VK_LWIN 0x5B
#define VK_F1 0x70
#define VK_F24 0x87
#define KEYEVENTF_KEYUP 0x2
#define MOUSEEVENTF_LEFTDOWN 0x0002
#define MOUSEEVENTF_LEFTUP 0x0004
#define MOUSEEVENTF_WHEEL 0x0800
#define MOUSEEVENTF_HWHEEL 0x1000
#define WM_HOTKEY 0x0312

typedef struct { UINT cbSize; DWORD dwTime; } LASTINPUTINFO;

static DWORD now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (DWORD)((uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u);
}

/* kernel32: the state belongs to the calling thread. Flags given with ES_CONTINUOUS stay in force
 * until the next such call; without it they apply once and the kept state is unchanged. */
static __thread DWORD thread_state = ES_CONTINUOUS;

DWORD SetThreadExecutionState(DWORD flags)
{
    DWORD previous = thread_state;
    if (flags & ES_CONTINUOUS) thread_state = flags;
    fprintf(stderr, "[stand-in] SetThreadExecutionState(0x%08X) -> 0x%08X\n", flags, previous);
    return previous;
}

/* The stand-in's own X connection. Every use holds the lock, so Xlib needs no XInitThreads. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;

static Display *x_open(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (!dpy) pthread_mutex_unlock(&lock);
    return dpy;
}

static void x_close(void) { XFlush(dpy); pthread_mutex_unlock(&lock); }

/* X errors from calls on other clients' windows. The handler is the whole process's: while it is
 * in place, errors on other connections go on to the handler that was there before. */
static int x_error;
static XErrorHandler previous_handler;

static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { x_error = e->error_code; return 0; }
    return previous_handler ? previous_handler(d, e) : 0;
}

static void trap(void) { x_error = 0; previous_handler = XSetErrorHandler(on_error); }
static int untrap(void) { XSync(dpy, False); XSetErrorHandler(previous_handler); return x_error; }

/* A window property of 32-bit values: its first value, or 0 when it has none. */
static unsigned long property(Window w, const char *name, Atom type)
{
    Atom actual; int format; unsigned long count, left, value = 0; unsigned char *data = NULL;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1, False, type, &actual,
                           &format, &count, &left, &data) == Success && data && count && format == 32)
        value = *(unsigned long *)data;
    if (data) XFree(data);
    return value;
}

/* Sends a 32-bit client message about window w to the window "to". */
static void send_message(Window to, long mask, Window w, const char *type, long l0, long l1, long l2, long l3)
{
    XEvent ev = { 0 };
    ev.xclient.type = ClientMessage;
    ev.xclient.window = w;
    ev.xclient.message_type = XInternAtom(dpy, type, False);
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = l0;
    ev.xclient.data.l[1] = l1;
    ev.xclient.data.l[2] = l2;
    ev.xclient.data.l[3] = l3;
    XSendEvent(dpy, to, False, mask, &ev);
}

/* A Windows virtual key as an X keycode, 0 when there is none. Function keys go by the PC rule
 * (evdev code + 8), since the default keymap has no keysym for F13 and up. */
static KeyCode keycode(UINT vk)
{
    KeySym sym = NoSymbol;
    if (vk >= VK_F1 && vk <= VK_F24)
    {
        int n = vk - VK_F1;
        return n < 10 ? 67 + n : n < 12 ? 95 + n - 10 : 191 + n - 12;
    }
    if (vk >= 'A' && vk <= 'Z') sym = XK_a + vk - 'A';
    else if (vk >= '0' && vk <= '9') sym = XK_0 + vk - '0';
    else if (vk == VK_SHIFT) sym = XK_Shift_L;
    else if (vk == VK_CONTROL) sym = XK_Control_L;
    else if (vk == VK_MENU) sym = XK_Alt_L;
    else if (vk == VK_LWIN) sym = XK_Super_L;
    return sym == NoSymbol ? 0 : XKeysymToKeycode(dpy, sym);
}

/* user32: input goes through XTEST, so the X server counts it as user input, as Windows does. */
void mouse_event(DWORD flags, DWORD dx, DWORD dy, DWORD data, uintptr_t extra)
{
    (void)extra;
    int wheel = (int)data;
    if (x_open())
    {
        if (flags & MOUSEEVENTF_LEFTDOWN) XTestFakeButtonEvent(dpy, 1, True, CurrentTime);
        if (flags & MOUSEEVENTF_LEFTUP) XTestFakeButtonEvent(dpy, 1, False, CurrentTime);
        if (flags & (MOUSEEVENTF_WHEEL | MOUSEEVENTF_HWHEEL) && wheel)
        {
            int button = flags & MOUSEEVENTF_WHEEL ? (wheel > 0 ? 4 : 5) : (wheel > 0 ? 7 : 6);
            XTestFakeButtonEvent(dpy, button, True, CurrentTime);
            XTestFakeButtonEvent(dpy, button, False, CurrentTime);
        }
        x_close();
    }
    fprintf(stderr, "[stand-in] mouse_event(flags=0x%04X, dx=%d, dy=%d, data=%d)\n", flags, (int)dx, (int)dy, wheel);
}

void keybd_event(uint8_t vk, uint8_t scan, DWORD flags, uintptr_t extra)
{
    (void)extra;
    KeyCode code = 0;
    if (x_open())
    {
        code = keycode(vk);
        if (code) XTestFakeKeyEvent(dpy, code, !(flags & KEYEVENTF_KEYUP), CurrentTime);
        x_close();
    }
    fprintf(stderr, "[stand-in] keybd_event(vk=0x%02X, scan=%u, flags=0x%X) -> keycode %u\n", vk, scan, flags, code);
}

BOOL GetLastInputInfo(LASTINPUTINFO *info)
{
    BOOL ok = 0;
    XScreenSaverInfo *saver = XScreenSaverAllocInfo();
    if (saver && x_open())
    {
        ok = XScreenSaverQueryInfo(dpy, DefaultRootWindow(dpy), saver) != 0;
        x_close();
    }
    if (ok) info->dwTime = now_ms() - (DWORD)saver->idle;
    if (saver) XFree(saver);
    fprintf(stderr, "[stand-in] GetLastInputInfo() -> %d, %u\n", ok, ok ? info->dwTime : 0);
    return ok;
}

/* The window in front: the window manager's active window, else the input focus. */
HWND GetForegroundWindow(void)
{
    Window front = 0;
    if (x_open())
    {
        front = property(DefaultRootWindow(dpy), "_NET_ACTIVE_WINDOW", XA_WINDOW);
        if (!front)
        {
            int revert;
            XGetInputFocus(dpy, &front, &revert);
            if (front == PointerRoot) front = None;
        }
        x_close();
    }
    fprintf(stderr, "[stand-in] GetForegroundWindow() -> 0x%lX\n", front);
    return (HWND)(uintptr_t)front;
}

/* The process of the X client that owns the window; its main thread has the process's id. */
DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *pid)
{
    long found = 0;
    if (hwnd && x_open())
    {
        XResClientIdSpec spec = { (XID)(uintptr_t)hwnd, XRES_CLIENT_ID_PID_MASK };
        XResClientIdValue *ids = NULL;
        long count = 0;
        trap();
        if (XResQueryClientIds(dpy, 1, &spec, &count, &ids) == Success)
            for (long i = 0; i < count && found <= 0; i++) found = XResGetClientPid(&ids[i]);
        if (ids) XResClientIdsDestroy(count, ids);
        if (found <= 0) found = (long)property((Window)(uintptr_t)hwnd, "_NET_WM_PID", XA_CARDINAL);
        if (untrap()) found = 0;
        x_close();
    }
    if (found < 0) found = 0;
    if (pid) *pid = (DWORD)found;
    fprintf(stderr, "[stand-in] GetWindowThreadProcessId(%p) -> pid %ld\n", hwnd, found);
    return (DWORD)found;
}

/* Brings the window's top-level to the front: the window manager's client window (the one with
 * WM_STATE) through a _NET_ACTIVE_WINDOW request, or without one the ancestor just under the
 * root, raised and given the focus. */
BOOL SetForegroundWindow(HWND hwnd)
{
    BOOL ok = 0;
    if (hwnd && x_open())
    {
        Window w = (Window)(uintptr_t)hwnd, root = DefaultRootWindow(dpy), parent, *children;
        Atom wm_state = XInternAtom(dpy, "WM_STATE", False);
        BOOL managed = property(root, "_NET_ACTIVE_WINDOW", XA_WINDOW) != 0;
        unsigned int count;
        trap();
        while (!(managed && property(w, "WM_STATE", wm_state))
               && XQueryTree(dpy, w, &root, &parent, &children, &count))
        {
            if (children) XFree(children);
            if (parent == root) break;
            w = parent;
        }
        if (managed)
            send_message(root, SubstructureRedirectMask | SubstructureNotifyMask, w, "_NET_ACTIVE_WINDOW",
                         1 /* from an application */, CurrentTime, 0, 0);
        else
        {
            XRaiseWindow(dpy, w);
            XSetInputFocus(dpy, w, RevertToParent, CurrentTime);
        }
        ok = !untrap();
        x_close();
    }
    fprintf(stderr, "[stand-in] SetForegroundWindow(%p) -> %d\n", hwnd, ok);
    return ok;
}

/* Hotkeys: a grab on the root window, also with Caps Lock and Num Lock, so they don't stop it.
 * A combination is refused while another X client grabs it, while this process has it, and
 * Ctrl+Alt+Delete always. A thread reads the connection and posts WM_HOTKEY to the registering
 * window the way Mono's WinForms takes posted messages: a _SWF_PostMessageAtom client message. */
#define MAX_HOTKEYS 64
static struct { HWND hwnd; int id; UINT mods, vk; KeyCode code; unsigned int state; int used; } hotkeys[MAX_HOTKEYS];
static const unsigned int locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
#define MOD_MASKS (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)

static void deliver(XKeyEvent *key)
{
    for (int i = 0; i < MAX_HOTKEYS; i++)
    {
        if (!hotkeys[i].used || hotkeys[i].code != key->keycode || hotkeys[i].state != (key->state & MOD_MASKS)) continue;
        Window w = (Window)(uintptr_t)hotkeys[i].hwnd;
        trap();
        send_message(w, NoEventMask, w, "_SWF_PostMessageAtom", (long)w, WM_HOTKEY, hotkeys[i].id,
                     (long)((hotkeys[i].mods & MOD_KEYS) | hotkeys[i].vk << 16));
        untrap();
        fprintf(stderr, "[stand-in] WM_HOTKEY(%d) posted to %p\n", hotkeys[i].id, hotkeys[i].hwnd);
    }
}

static void *read_keys(void *unused)
{
    (void)unused;
    struct pollfd connection = { ConnectionNumber(dpy), POLLIN, 0 };
    for (;;)
    {
        poll(&connection, 1, 100);
        pthread_mutex_lock(&lock);
        while (XPending(dpy))
        {
            XEvent ev;
            XNextEvent(dpy, &ev);
            if (ev.type == KeyPress) deliver(&ev.xkey);
        }
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

static void grab(KeyCode code, unsigned int state, BOOL on)
{
    for (int i = 0; i < 4; i++)
        if (on) XGrabKey(dpy, code, state | locks[i], DefaultRootWindow(dpy), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(dpy, code, state | locks[i], DefaultRootWindow(dpy));
}

BOOL RegisterHotKey(HWND hwnd, int id, UINT mods, UINT vk)
{
    static pthread_t reader;
    BOOL ok = !((mods & MOD_KEYS) == (MOD_CONTROL | MOD_ALT) && vk == VK_DELETE);
    int free_slot = -1;
    KeyCode code = 0;
    unsigned int state = (mods & MOD_ALT ? Mod1Mask : 0) | (mods & MOD_CONTROL ? ControlMask : 0)
                       | (mods & MOD_SHIFT ? ShiftMask : 0) | (mods & MOD_WIN ? Mod4Mask : 0);
    if (!x_open()) ok = 0;
    else
    {
        for (int i = 0; i < MAX_HOTKEYS; i++)
        {
            if (!hotkeys[i].used) { if (free_slot < 0) free_slot = i; continue; }
            if ((hotkeys[i].mods & MOD_KEYS) == (mods & MOD_KEYS) && hotkeys[i].vk == vk) ok = 0;
            if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) ok = 0;
        }
        if (free_slot < 0 || !(code = keycode(vk))) ok = 0;
        if (ok)
        {
            trap();
            grab(code, state, 1);
            if (untrap()) { grab(code, state, 0); ok = 0; }
        }
        if (ok)
        {
            hotkeys[free_slot].hwnd = hwnd; hotkeys[free_slot].id = id; hotkeys[free_slot].mods = mods;
            hotkeys[free_slot].vk = vk; hotkeys[free_slot].code = code; hotkeys[free_slot].state = state;
            hotkeys[free_slot].used = 1;
            if (!reader) pthread_create(&reader, NULL, read_keys, NULL);
        }
        x_close();
    }
    fprintf(stderr, "[stand-in] RegisterHotKey(%p, %d, mods=0x%X, vk=0x%X) -> %d\n", hwnd, id, mods, vk, ok);
    return ok;
}

BOOL UnregisterHotKey(HWND hwnd, int id)
{
    BOOL ok = 0;
    if (x_open())
    {
        for (int i = 0; i < MAX_HOTKEYS; i++)
            if (hotkeys[i].used && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id)
            {
                grab(hotkeys[i].code, hotkeys[i].state, 0);
                hotkeys[i].used = 0;
                ok = 1;
            }
        x_close();
    }
    fprintf(stderr, "[stand-in] UnregisterHotKey(%p, %d) -> %d\n", hwnd, id, ok);
    return ok;
}
