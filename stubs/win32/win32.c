/*
 * Stand-in for the Windows input and display calls (user32, kernel32, winmm) on machines without
 * Windows. Built by the test project as libuser32.so, libkernel32.so and libwinmm.so, the names
 * that Many.Core.Native's DllImports resolve to on Linux. It keeps a cursor, the monitors, the
 * installed low-level hooks, thread message queues and a record of injected input in memory.
 * The stub_ functions let a test set the monitors, push mouse and key events through the hooks as
 * real hardware would (an event that no hook swallows moves the cursor) and read back the input.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef struct { int x, y; } POINT;
typedef struct { POINT pt; uint32_t mouseData, flags, time; intptr_t extra; } MSLLHOOKSTRUCT;
typedef struct { uint32_t vkCode, scanCode, flags, time; intptr_t extra; } KBDLLHOOKSTRUCT;
typedef struct { intptr_t hwnd; uint32_t message; intptr_t wParam, lParam; uint32_t time; POINT pt; uint32_t priv; } MSG;
typedef struct { int dx, dy; uint32_t mouseData, flags, time; intptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t vk, scan; uint32_t flags, time; intptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { uint32_t cbSize, flags, maxSpeed, timeToMax, ctrlSpeed, r1, r2; } MOUSEKEYS;
typedef intptr_t (*HOOKPROC)(int, intptr_t, intptr_t);
typedef int (*MONITORENUMPROC)(intptr_t, intptr_t, RECT *, intptr_t);

#define MAX_HOOKS 16
#define MAX_MONITORS 8
#define MAX_INJECTED 4096
#define MAX_QUEUES 16
#define QUEUE_LEN 64

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t posted = PTHREAD_COND_INITIALIZER;
static struct { int id; HOOKPROC proc; } hooks[MAX_HOOKS];
static RECT monitors[MAX_MONITORS] = { { 0, 0, 1920, 1080 } };
static int monitor_count = 1;
static POINT cursor = { 960, 540 };
static INPUT injected[MAX_INJECTED];
static int injected_count;
static int mouse_speed = 10;
static MOUSEKEYS mouse_keys = { sizeof(MOUSEKEYS), 0x2, 40, 3000, 200, 0, 0 };
static uint32_t execution_state;
static struct { uint32_t thread; MSG msgs[QUEUE_LEN]; int count; } queues[MAX_QUEUES];

static RECT virtual_screen(void)
{
    RECT v = monitors[0];
    for (int i = 1; i < monitor_count; i++) {
        if (monitors[i].left < v.left) v.left = monitors[i].left;
        if (monitors[i].top < v.top) v.top = monitors[i].top;
        if (monitors[i].right > v.right) v.right = monitors[i].right;
        if (monitors[i].bottom > v.bottom) v.bottom = monitors[i].bottom;
    }
    return v;
}

/* ---- user32 ---- */

int SetCursorPos(int x, int y) { pthread_mutex_lock(&gate); cursor.x = x; cursor.y = y; pthread_mutex_unlock(&gate); return 1; }
int GetCursorPos(POINT *p) { pthread_mutex_lock(&gate); *p = cursor; pthread_mutex_unlock(&gate); return 1; }

intptr_t SetWindowsHookExW(int id, HOOKPROC proc, intptr_t module, uint32_t thread)
{
    (void)module; (void)thread;
    pthread_mutex_lock(&gate);
    for (int i = 0; i < MAX_HOOKS; i++)
        if (!hooks[i].proc) { hooks[i].id = id; hooks[i].proc = proc; pthread_mutex_unlock(&gate); return i + 1; }
    pthread_mutex_unlock(&gate);
    return 0;
}

int UnhookWindowsHookEx(intptr_t h)
{
    if (h < 1 || h > MAX_HOOKS) return 0;
    pthread_mutex_lock(&gate);
    hooks[h - 1].proc = 0;
    pthread_mutex_unlock(&gate);
    return 1;
}

/* The stub walks the chain itself, so the next hook is called by stub_mouse / stub_key. */
intptr_t CallNextHookEx(intptr_t h, int code, intptr_t w, intptr_t l) { (void)h; (void)code; (void)w; (void)l; return 0; }

static int queue_of(uint32_t thread)
{
    for (int i = 0; i < MAX_QUEUES; i++) if (queues[i].thread == thread) return i;
    for (int i = 0; i < MAX_QUEUES; i++) if (!queues[i].thread) { queues[i].thread = thread; queues[i].count = 0; return i; }
    return -1;
}

int PostThreadMessageW(uint32_t thread, uint32_t message, intptr_t w, intptr_t l)
{
    pthread_mutex_lock(&gate);
    int q = queue_of(thread), ok = q >= 0 && queues[q].count < QUEUE_LEN;
    if (ok) {
        MSG m = { 0, message, w, l, 0, { 0, 0 }, 0 };
        queues[q].msgs[queues[q].count++] = m;
        pthread_cond_broadcast(&posted);
    }
    pthread_mutex_unlock(&gate);
    return ok;
}

int GetMessageW(MSG *m, intptr_t hwnd, uint32_t min, uint32_t max)
{
    (void)hwnd; (void)min; (void)max;
    uint32_t self = (uint32_t)syscall(SYS_gettid);
    pthread_mutex_lock(&gate);
    int q = queue_of(self);
    if (q < 0) { pthread_mutex_unlock(&gate); return -1; }
    while (queues[q].count == 0) pthread_cond_wait(&posted, &gate);
    *m = queues[q].msgs[0];
    memmove(queues[q].msgs, queues[q].msgs + 1, sizeof(MSG) * --queues[q].count);
    if (m->message == 0x0012) queues[q].thread = 0;   /* WM_QUIT ends the loop and frees the queue */
    pthread_mutex_unlock(&gate);
    return m->message != 0x0012;
}

int GetSystemMetrics(int index)
{
    pthread_mutex_lock(&gate);
    RECT v = virtual_screen();
    pthread_mutex_unlock(&gate);
    switch (index) {
    case 76: return v.left;
    case 77: return v.top;
    case 78: return v.right - v.left;
    case 79: return v.bottom - v.top;
    default: return 0;
    }
}

uint32_t SendInput(uint32_t count, INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) return 0;
    pthread_mutex_lock(&gate);
    for (uint32_t i = 0; i < count; i++) {
        if (injected_count < MAX_INJECTED) injected[injected_count++] = inputs[i];
        MOUSEINPUT *mi = &inputs[i].u.mi;
        if (inputs[i].type == 0 && (mi->flags & 0x8001) == 0x8001) {   /* absolute move over the virtual desktop */
            RECT v = virtual_screen();
            cursor.x = v.left + (int)((int64_t)mi->dx * (v.right - v.left) / 65536);
            cursor.y = v.top + (int)((int64_t)mi->dy * (v.bottom - v.top) / 65536);
        }
    }
    pthread_mutex_unlock(&gate);
    return count;
}

int EnumDisplayMonitors(intptr_t hdc, intptr_t clip, MONITORENUMPROC proc, intptr_t data)
{
    (void)hdc; (void)clip;
    RECT copy[MAX_MONITORS];
    pthread_mutex_lock(&gate);
    int n = monitor_count;
    memcpy(copy, monitors, sizeof(copy));
    pthread_mutex_unlock(&gate);
    for (int i = 0; i < n; i++) if (!proc(i + 1, 0, &copy[i], data)) break;
    return 1;
}

int SystemParametersInfoW(uint32_t action, uint32_t ui, void *pv, uint32_t ini)
{
    (void)ui; (void)ini;
    pthread_mutex_lock(&gate);
    switch (action) {
    case 0x70: *(int *)pv = mouse_speed; break;                /* SPI_GETMOUSESPEED */
    case 0x71: mouse_speed = (int)(intptr_t)pv; break;         /* SPI_SETMOUSESPEED */
    case 0x36: *(MOUSEKEYS *)pv = mouse_keys; break;           /* SPI_GETMOUSEKEYS */
    case 0x37: mouse_keys = *(MOUSEKEYS *)pv; break;           /* SPI_SETMOUSEKEYS */
    default: pthread_mutex_unlock(&gate); return 0;
    }
    pthread_mutex_unlock(&gate);
    return 1;
}

int SetProcessDpiAwarenessContext(intptr_t context) { (void)context; return 1; }

/* ---- kernel32 and winmm ---- */

uint32_t SetThreadExecutionState(uint32_t flags) { uint32_t was = execution_state; execution_state = flags; return was ? was : 0x80000000u; }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
intptr_t GetModuleHandleW(const uint16_t *name) { (void)name; return 1; }
uint32_t timeBeginPeriod(uint32_t ms) { (void)ms; return 0; }

/* ---- for tests ---- */

void stub_set_monitors(int count, const RECT *rects)
{
    pthread_mutex_lock(&gate);
    monitor_count = count < MAX_MONITORS ? count : MAX_MONITORS;
    memcpy(monitors, rects, sizeof(RECT) * monitor_count);
    pthread_mutex_unlock(&gate);
}

/* Runs the installed hooks of one kind, newest first; returns 1 when one swallowed the event. */
static int run_hooks(int id, intptr_t message, void *data)
{
    HOOKPROC procs[MAX_HOOKS];
    int n = 0;
    pthread_mutex_lock(&gate);
    for (int i = MAX_HOOKS - 1; i >= 0; i--) if (hooks[i].proc && hooks[i].id == id) procs[n++] = hooks[i].proc;
    pthread_mutex_unlock(&gate);
    for (int i = 0; i < n; i++) if (procs[i](0, message, (intptr_t)data)) return 1;
    return 0;
}

int stub_mouse(int message, int x, int y, uint32_t mouse_data)
{
    MSLLHOOKSTRUCT s = { { x, y }, mouse_data, 0, 0, 0 };
    int swallowed = run_hooks(14, message, &s);
    if (!swallowed && message == 0x0200) SetCursorPos(x, y);
    return swallowed;
}

int stub_key(uint32_t vk, uint32_t scan, uint32_t flags)
{
    KBDLLHOOKSTRUCT s = { vk, scan, flags, 0, 0 };
    return run_hooks(13, (flags & 0x80) ? 0x0101 : 0x0100, &s);
}

/* Copies injected input number i (kind 0 mouse, 1 key); returns 0 past the end. */
int stub_injected(int i, INPUT *out)
{
    pthread_mutex_lock(&gate);
    int ok = i >= 0 && i < injected_count;
    if (ok) *out = injected[i];
    pthread_mutex_unlock(&gate);
    return ok;
}

void stub_clear_injected(void) { pthread_mutex_lock(&gate); injected_count = 0; pthread_mutex_unlock(&gate); }
