/*
 * Stand-in for the Win32 user32/kernel32 functions ObdeTor imports (src/Native/NativeMethods.cs,
 * src/Commands/PanelKeys.cs). There is no Windows here: this file is built twice,
 * into libuser32.so and (with -DSTUB_KERNEL32) libkernel32.so, which Mono finds for
 * [DllImport("user32.dll")] through LD_LIBRARY_PATH. kernel32.dll is different: Mono's own
 * /etc/mono/config maps it to "__Internal" (the process itself), so libkernel32.so must be in the
 * process: LD_PRELOAD=<abs>/out/libkernel32.so, or a dllmap in ObdeTor.Addin.dll.config
 * (<dllmap dll="i:kernel32.dll"><dllentry dll="libkernel32.so" name="GetCurrentThreadId"
 * target="GetCurrentThreadId"/></dllmap>).
 *
 * What it does plainly:
 *  - thread timers (SetTimer/KillTimer) fire when their own thread calls StubPumpTimers(), as
 *    WM_TIMER would in that thread's message loop (at most once per pump, then every uElapse ms);
 *  - keyboard hooks (SetWindowsHookEx) are kept in a chain, newest first; the host calls the
 *    WH_KEYBOARD chain of its thread with each key through StubKey(); CallNextHookEx goes down it;
 *  - focus/active/root window is the host's window (StubSetHostWindow), class "PPTFrameClass";
 *  - key state comes from the host (StubSetKeyDown, and StubKey for the key itself);
 *  - one keyboard layout, en-US (0x04090409), on which Ctrl+Alt chords type nothing;
 * *  - keybd_event injects nothing.
 * The host's own entry points are the Stub* functions at the end.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stddef.h>
#include <errno.h>
#include <time.h>
#include <pthread.h>
#include <unistd.h>
#include <sys/syscall.h>

#define EXPORT __attribute__((visibility("default")))
typedef int BOOL;
typedef uint32_t UINT, DWORD;
typedef intptr_t LRESULT, LPARAM;
typedef uintptr_t UINT_PTR, WPARAM;
typedef void *HWND, *HHOOK, *HKL, *HINSTANCE;
typedef uint16_t WCHAR;

static DWORD tid(void) { return (DWORD)syscall(SYS_gettid); }

#ifdef STUB_KERNEL32
EXPORT DWORD GetCurrentThreadId(void) { return tid(); }
#else

typedef void (*TIMERPROC)(HWND, UINT, UINT_PTR, DWORD);
typedef LRESULT (*HOOKPROC)(int, WPARAM, LPARAM);

#define WM_TIMER 0x0113
#define WH_KEYBOARD 2
#define USER_TIMER_MINIMUM 10
#define MAX_TIMERS 256
#define MAX_HOOKS 64
#define HKL_ENUS ((HKL)(uintptr_t)0x04090409)

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
#define LOCK() pthread_mutex_lock(&mu)
#define UNLOCK() pthread_mutex_unlock(&mu)

static int64_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* ---- timers ---- */
struct timer { int live; HWND hwnd; UINT_PTR id; UINT elapse; TIMERPROC fn; DWORD owner; int64_t due; };
static struct timer timers[MAX_TIMERS];
static UINT_PTR next_timer_id = 0x7FF0;

static struct timer *find_timer(HWND hwnd, UINT_PTR id)
{
    for (int i = 0; i < MAX_TIMERS; i++)
        if (timers[i].live && timers[i].hwnd == hwnd && timers[i].id == id) return &timers[i];
    return NULL;
}

EXPORT UINT_PTR SetTimer(HWND hWnd, UINT_PTR nIDEvent, UINT uElapse, TIMERPROC fn)
{
    if (uElapse < USER_TIMER_MINIMUM) uElapse = USER_TIMER_MINIMUM;
    if (uElapse > 0x7FFFFFFF) uElapse = 0x7FFFFFFF;
    LOCK();
    struct timer *t = find_timer(hWnd, nIDEvent);
    if (!t) {                        /* hWnd NULL: an id that names no timer is ignored */
        for (int i = 0; i < MAX_TIMERS && !t; i++) if (!timers[i].live) t = &timers[i];
        if (!t) { UNLOCK(); return 0; }
        if (hWnd == NULL) {
            do { nIDEvent = next_timer_id++; if (next_timer_id == 0) next_timer_id = 1; }
            while (find_timer(NULL, nIDEvent));
        }
    }
    t->live = 1; t->hwnd = hWnd; t->id = nIDEvent; t->elapse = uElapse; t->fn = fn;
    t->owner = tid(); t->due = now_ms() + uElapse;
    UNLOCK();
    return hWnd == NULL ? nIDEvent : (nIDEvent ? nIDEvent : 1);
}

EXPORT BOOL KillTimer(HWND hWnd, UINT_PTR uIDEvent)
{
    LOCK();
    struct timer *t = find_timer(hWnd, uIDEvent);
    if (t) t->live = 0;
    UNLOCK();
    return t != NULL;
}

/* ---- hooks ---- */
struct hook { int live; int type; HOOKPROC fn; DWORD thread; uint64_t seq; };
static struct hook hooks[MAX_HOOKS];
static uint64_t hook_seq;
static __thread uint64_t cur_hook;   /* seq of the hook running on this thread, 0 = none */

#define HOOK_HANDLE(i) ((HHOOK)(uintptr_t)(0x10000 + 4 * (i)))

static int hook_index(HHOOK h)
{
    uintptr_t v = (uintptr_t)h;
    if (v < 0x10000 || (v - 0x10000) % 4) return -1;
    int i = (int)((v - 0x10000) / 4);
    return i < MAX_HOOKS && hooks[i].live ? i : -1;
}

static HHOOK hook_new(int idHook, HOOKPROC lpfn, DWORD thread)
{
    if (idHook < -1 || idHook > 14) { errno = 1426; return NULL; }  /* ERROR_INVALID_HOOK_FILTER */
    if (!lpfn) { errno = 1427; return NULL; }                      /* ERROR_INVALID_FILTER_PROC */
    LOCK();
    for (int i = 0; i < MAX_HOOKS; i++)
        if (!hooks[i].live) {
            hooks[i] = (struct hook){ 1, idHook, lpfn, thread, ++hook_seq };
            UNLOCK();
            errno = 0;
            return HOOK_HANDLE(i);
        }
    UNLOCK();
    errno = 8;                                                     /* ERROR_NOT_ENOUGH_MEMORY */
    return NULL;
}
EXPORT HHOOK SetWindowsHookEx(int idHook, HOOKPROC lpfn, HINSTANCE hMod, DWORD dwThreadId)
{ (void)hMod; return hook_new(idHook, lpfn, dwThreadId); }
EXPORT HHOOK SetWindowsHookExW(int idHook, HOOKPROC lpfn, HINSTANCE hMod, DWORD dwThreadId)
{ (void)hMod; return hook_new(idHook, lpfn, dwThreadId); }

EXPORT BOOL UnhookWindowsHookEx(HHOOK hhk)
{
    LOCK();
    int i = hook_index(hhk);
    if (i >= 0) hooks[i].live = 0;
    UNLOCK();
    return i >= 0;
}

/* Call the newest live WH_KEYBOARD hook of this thread older than `below` (0 = from the top). */
static LRESULT call_chain(uint64_t below, int nCode, WPARAM w, LPARAM l)
{
    DWORD me = tid();
    HOOKPROC fn = NULL;
    uint64_t seq = 0;
    LOCK();
    for (int i = 0; i < MAX_HOOKS; i++) {
        struct hook *h = &hooks[i];
        if (h->live && h->type == WH_KEYBOARD && (h->thread == 0 || h->thread == me) &&
            (below == 0 || h->seq < below) && h->seq > seq) { seq = h->seq; fn = h->fn; }
    }
    UNLOCK();
    if (!fn) return 0;
    uint64_t saved = cur_hook;
    cur_hook = seq;
    LRESULT r = fn(nCode, w, l);
    cur_hook = saved;
    return r;
}

/* hhk is ignored, as on Windows: the next hook is the one after the hook running now. */
EXPORT LRESULT CallNextHookEx(HHOOK hhk, int nCode, WPARAM wParam, LPARAM lParam)
{
    (void)hhk;
    return cur_hook ? call_chain(cur_hook, nCode, wParam, lParam) : 0;
}

/* ---- windows and keys ---- */
static HWND volatile host_hwnd;
static volatile uint8_t key_down[256];

EXPORT HWND GetFocus(void) { return host_hwnd; }
EXPORT HWND GetActiveWindow(void) { return host_hwnd; }
EXPORT HWND GetAncestor(HWND hwnd, UINT flags)
{   /* every window here is top-level: its root is itself; GA_PARENT (1) would be the desktop */
    return hwnd == NULL || flags == 1 ? NULL : hwnd;
}

static int class_name(HWND hwnd, WCHAR *buf, int max)
{
    static const char cls[] = "PPTFrameClass";
    if (hwnd == NULL || hwnd != host_hwnd) { errno = 1400; return 0; } /* ERROR_INVALID_WINDOW_HANDLE */
    if (!buf || max <= 0) return 0;
    int n = 0;
    for (; cls[n] && n < max - 1; n++) buf[n] = (WCHAR)cls[n];
    buf[n] = 0;
    return n;
}
EXPORT int GetClassName(HWND h, WCHAR *b, int m) { return class_name(h, b, m); }
EXPORT int GetClassNameW(HWND h, WCHAR *b, int m) { return class_name(h, b, m); }

EXPORT BOOL SetForegroundWindow(HWND hWnd) { (void)hWnd; return 1; }
EXPORT void keybd_event(uint8_t vk, uint8_t scan, DWORD flags, UINT_PTR extra)
{ (void)vk; (void)scan; (void)flags; (void)extra; }

static int is_down(int vk) { return vk >= 0 && vk < 256 && key_down[vk]; }
EXPORT int16_t GetAsyncKeyState(int vk)
{
    int d = is_down(vk);
    if (vk == 0x10) d |= is_down(0xA0) | is_down(0xA1);   /* VK_SHIFT: either shift */
    if (vk == 0x11) d |= is_down(0xA2) | is_down(0xA3);   /* VK_CONTROL */
    if (vk == 0x12) d |= is_down(0xA4) | is_down(0xA5);   /* VK_MENU */
    return d ? (int16_t)0x8000 : 0;
}

/* ---- keyboard layout: en-US only ---- */
static const uint8_t vsc[][2] = {   /* {vk, scan code} on a US keyboard */
    {0x08,0x0E},{0x09,0x0F},{0x0D,0x1C},{0x10,0x2A},{0x11,0x1D},{0x12,0x38},{0x1B,0x01},{0x20,0x39},
    {0x21,0x49},{0x22,0x51},{0x23,0x4F},{0x24,0x47},{0x25,0x4B},{0x26,0x48},{0x27,0x4D},{0x28,0x50},
    {0x2D,0x52},{0x2E,0x53},{'0',0x0B},{'1',0x02},{'2',0x03},{'3',0x04},{'4',0x05},{'5',0x06},
    {'6',0x07},{'7',0x08},{'8',0x09},{'9',0x0A},{'A',0x1E},{'B',0x30},{'C',0x2E},{'D',0x20},
    {'E',0x12},{'F',0x21},{'G',0x22},{'H',0x23},{'I',0x17},{'J',0x24},{'K',0x25},{'L',0x26},
    {'M',0x32},{'N',0x31},{'O',0x18},{'P',0x19},{'Q',0x10},{'R',0x13},{'S',0x1F},{'T',0x14},
    {'U',0x16},{'V',0x2F},{'W',0x11},{'X',0x2D},{'Y',0x15},{'Z',0x2C},{0x70,0x3B},{0x71,0x3C},
    {0x72,0x3D},{0x73,0x3E},{0x74,0x3F},{0x75,0x40},{0x76,0x41},{0x77,0x42},{0x78,0x43},{0x79,0x44},
    {0x7A,0x57},{0x7B,0x58},{0xA0,0x2A},{0xA1,0x36},{0xA2,0x1D},{0xA4,0x38},{0xBA,0x27},{0xBB,0x0D},
    {0xBC,0x33},{0xBD,0x0C},{0xBE,0x34},{0xBF,0x35},{0xC0,0x29},{0xDB,0x1A},{0xDC,0x2B},{0xDD,0x1B},
    {0xDE,0x28},
};
static UINT map_vk(UINT code, UINT type)
{
    int n = (int)(sizeof vsc / sizeof vsc[0]);
    for (int i = 0; i < n; i++) {
        if (type == 0 && vsc[i][0] == code) return vsc[i][1];                  /* MAPVK_VK_TO_VSC */
        if ((type == 1 || type == 3) && vsc[i][1] == code) return vsc[i][0];   /* VSC_TO_VK(_EX) */
    }
    if (type == 2 && ((code >= 'A' && code <= 'Z') || (code >= '0' && code <= '9') || code == ' '))
        return code;                                                           /* MAPVK_VK_TO_CHAR */
    return 0;
}
EXPORT UINT MapVirtualKeyEx(UINT c, UINT t, HKL h) { (void)h; return map_vk(c, t); }
EXPORT UINT MapVirtualKeyExW(UINT c, UINT t, HKL h) { (void)h; return map_vk(c, t); }

EXPORT HKL GetKeyboardLayout(DWORD idThread) { (void)idThread; return HKL_ENUS; }
EXPORT int GetKeyboardLayoutList(int nBuff, HKL *list)
{
    if (nBuff <= 0 || list == NULL) return 1;
    list[0] = HKL_ENUS;
    return 1;
}
/* Windows falls back to the default layout for a KLID it cannot load: here, the only one. */
EXPORT HKL LoadKeyboardLayout(const WCHAR *klid, UINT flags) { (void)klid; (void)flags; return HKL_ENUS; }
EXPORT HKL LoadKeyboardLayoutW(const WCHAR *klid, UINT flags) { (void)klid; (void)flags; return HKL_ENUS; }
EXPORT BOOL UnloadKeyboardLayout(HKL hkl) { (void)hkl; return 1; }

/* en-US has no AltGr: a Ctrl+Alt chord types nothing. */
static int to_unicode(WCHAR *buf, int cch) { if (buf && cch > 0) buf[0] = 0; return 0; }
EXPORT int ToUnicodeEx(UINT vk, UINT sc, const uint8_t *ks, WCHAR *buf, int cch, UINT fl, HKL h)
{ (void)vk; (void)sc; (void)ks; (void)fl; (void)h; return to_unicode(buf, cch); }
EXPORT int ToUnicodeExW(UINT vk, UINT sc, const uint8_t *ks, WCHAR *buf, int cch, UINT fl, HKL h)
{ (void)vk; (void)sc; (void)ks; (void)fl; (void)h; return to_unicode(buf, cch); }

/* ================= the host's entry points ================= */

/* The host's main window: what GetFocus/GetActiveWindow answer, class "PPTFrameClass". */
EXPORT void StubSetHostWindow(HWND hwnd) { host_hwnd = hwnd; }
EXPORT HWND StubGetHostWindow(void) { return host_hwnd; }

/* A key held down (1) or let go (0), as GetAsyncKeyState reports it. */
EXPORT void StubSetKeyDown(int vk, int down) { if (vk >= 0 && vk < 256) key_down[vk] = down ? 1 : 0; }

/* A key pressed (up=0) or released (up=1) in the host's window: its state is set, then the
 * WH_KEYBOARD chain of the calling thread is called as for a WM_KEYDOWN/WM_KEYUP. repeat != 0:
 * an auto-repeat of a key already down. Returns 1 when a hook swallowed the key, else 0. */
EXPORT int StubKey(int vk, int up, int repeat)
{
    vk &= 0xFF;
    int was_down = key_down[vk] || repeat;
    key_down[vk] = up ? 0 : 1;
    uint32_t l = 1 | (map_vk((UINT)vk, 0) << 16);
    if (GetAsyncKeyState(0x12)) l |= 1u << 29;                               /* context: Alt */
    if (up || was_down) l |= 1u << 30;                                       /* previous state */
    if (up) l |= 1u << 31;                                                   /* transition */
    return call_chain(0, 0 /* HC_ACTION */, (WPARAM)vk, (LPARAM)(uintptr_t)l) != 0;
}

/* Fire the calling thread's due timers once each, as its message loop would WM_TIMER.
 * Callbacks may set and kill timers: each due one is checked again just before it fires. */
EXPORT int StubPumpTimers(void)
{
    DWORD me = tid();
    int64_t now = now_ms();
    int due[MAX_TIMERS], n = 0, fired = 0;
    LOCK();
    for (int i = 0; i < MAX_TIMERS; i++)
        if (timers[i].live && timers[i].owner == me && timers[i].due <= now) due[n++] = i;
    UNLOCK();
    for (int k = 0; k < n; k++) {
        LOCK();
        struct timer *t = &timers[due[k]];
        if (!t->live || t->owner != me || t->due > now) { UNLOCK(); continue; }
        t->due = now_ms() + t->elapse;
        HWND h = t->hwnd; UINT_PTR id = t->id; TIMERPROC fn = t->fn;
        UNLOCK();
        if (fn) { fn(h, WM_TIMER, id, (DWORD)now_ms()); fired++; }
    }
    return fired;
}

#endif
