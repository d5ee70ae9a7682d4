/*
 * Stand-in for Windows' user32.dll and kernel32.dll, for running Jigglr under Mono on Linux.
 * It exports exactly the entry points that src/Platform/Native.cs declares, with Windows'
 * signatures, and writes one line per call to standard error: that line shows what Windows would
 * have been told. Mono loads it as libuser32.so; kernel32's SetThreadExecutionState is only found
 * when this library is also in LD_PRELOAD (see stubs/run.sh).
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <time.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef int BOOL;
typedef void *HWND;

#define ES_CONTINUOUS 0x80000000u
#define MOD_ALT 0x1
#define MOD_CONTROL 0x2
#define MOD_KEYS 0xF
#define VK_DELETE 0x2E

typedef struct { UINT cbSize; DWORD dwTime; } LASTINPUTINFO;

static DWORD now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (DWORD)((uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u);
}

static DWORD last_input;

__attribute__((constructor)) static void loaded(void) { last_input = now_ms(); }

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

/* user32: injected input counts as user input, as on Windows. */
void mouse_event(DWORD flags, DWORD dx, DWORD dy, DWORD data, uintptr_t extra)
{
    (void)extra;
    last_input = now_ms();
    fprintf(stderr, "[stand-in] mouse_event(flags=0x%04X, dx=%d, dy=%d, data=%d)\n", flags, (int)dx, (int)dy, (int)data);
}

void keybd_event(uint8_t vk, uint8_t scan, DWORD flags, uintptr_t extra)
{
    (void)extra;
    last_input = now_ms();
    fprintf(stderr, "[stand-in] keybd_event(vk=0x%02X, scan=%u, flags=0x%X)\n", vk, scan, flags);
}

BOOL GetLastInputInfo(LASTINPUTINFO *info)
{
    info->dwTime = last_input;
    fprintf(stderr, "[stand-in] GetLastInputInfo() -> %u\n", last_input);
    return 1;
}

/* The only program on this desktop is the caller, so the window in front is its own. */
#define OWN_WINDOW ((HWND)1)

HWND GetForegroundWindow(void)
{
    fprintf(stderr, "[stand-in] GetForegroundWindow() -> %p\n", OWN_WINDOW);
    return OWN_WINDOW;
}

DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *pid)
{
    DWORD tid = hwnd ? (DWORD)syscall(SYS_gettid) : 0;
    if (pid) *pid = hwnd ? (DWORD)getpid() : 0;
    fprintf(stderr, "[stand-in] GetWindowThreadProcessId(%p) -> pid %d\n", hwnd, hwnd ? (int)getpid() : 0);
    return tid;
}

BOOL SetForegroundWindow(HWND hwnd)
{
    fprintf(stderr, "[stand-in] SetForegroundWindow(%p) -> 1\n", hwnd);
    return 1;
}

/* Hotkeys: a table of what is registered. A combination is refused while anyone holds it, and
 * Ctrl+Alt+Delete always. Presses are never delivered: there is no keyboard hook here. */
#define MAX_HOTKEYS 64
static struct { HWND hwnd; int id; UINT mods, vk; int used; } hotkeys[MAX_HOTKEYS];

BOOL RegisterHotKey(HWND hwnd, int id, UINT mods, UINT vk)
{
    BOOL ok = !((mods & MOD_KEYS) == (MOD_CONTROL | MOD_ALT) && vk == VK_DELETE);
    int free_slot = -1;
    for (int i = 0; i < MAX_HOTKEYS; i++)
    {
        if (!hotkeys[i].used) { if (free_slot < 0) free_slot = i; continue; }
        if ((hotkeys[i].mods & MOD_KEYS) == (mods & MOD_KEYS) && hotkeys[i].vk == vk) ok = 0;
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) ok = 0;
    }
    if (free_slot < 0) ok = 0;
    if (ok)
    {
        hotkeys[free_slot].hwnd = hwnd; hotkeys[free_slot].id = id;
        hotkeys[free_slot].mods = mods; hotkeys[free_slot].vk = vk; hotkeys[free_slot].used = 1;
    }
    fprintf(stderr, "[stand-in] RegisterHotKey(%p, %d, mods=0x%X, vk=0x%X) -> %d\n", hwnd, id, mods, vk, ok);
    return ok;
}

BOOL UnregisterHotKey(HWND hwnd, int id)
{
    BOOL ok = 0;
    for (int i = 0; i < MAX_HOTKEYS; i++)
        if (hotkeys[i].used && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) { hotkeys[i].used = 0; ok = 1; }
    fprintf(stderr, "[stand-in] UnregisterHotKey(%p, %d) -> %d\n", hwnd, id, ok);
    return ok;
}
