/* Stand-in for Windows' kernel32, user32 and gdi32 (not Windows itself), so that Arvakr's
   DllImports run on Linux: built as kernel32.dll.so, user32.dll.so and gdi32.dll.so, the
   names .NET tries for "kernel32.dll" and the others. A window is a record, one message
   queue serves every thread, and the screen is the standard output: a painted frame is
   printed as its window's size, position and texts when it differs from the last one. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef intptr_t (*WNDPROC)(intptr_t hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam);
typedef int (*WNDENUMPROC)(intptr_t hwnd, intptr_t param);
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef struct { intptr_t hwnd; uint32_t message; intptr_t wParam, lParam; uint32_t time; POINT pt; } MSG;
typedef struct { intptr_t hdc; int erase; RECT paint; int restore, incUpdate; unsigned char reserved[32]; } PAINTSTRUCT;
typedef struct {
    uint32_t size, style; WNDPROC proc; int clsExtra, wndExtra;
    intptr_t instance, icon, cursor, background; const uint16_t *menuName, *className; intptr_t iconSm;
} WNDCLASSEX;

#define WM_DESTROY 0x0002
#define WM_PAINT 0x000F
#define WM_CLOSE 0x0010
#define WM_QUIT 0x0012
#define WM_TIMER 0x0113
#define WS_VISIBLE 0x10000000u
#define GWL_EXSTYLE (-20)
#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define CONSOLE ((intptr_t)0x7000)
#define MAX_CLASSES 16
#define MAX_WINDOWS 64
#define MAX_QUEUED 256

typedef struct { uint16_t name[64]; WNDPROC proc; } Class;
typedef struct {
    int live, visible, minimized, invalid; uint32_t exStyle; RECT rect; Class cls; char title[64];
    intptr_t timerId; long long timerMs, timerDue; char shown[1200];
} Window;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static Class classes[MAX_CLASSES];
static Window windows[MAX_WINDOWS];
static volatile int created; /* handles are 1..created, never reused */
static MSG queue[MAX_QUEUED];
static int queued, quitPosted, consoleVisible = 1;
static intptr_t handles = 0x1000;
static char frame[1024];

/* Changes that GetMessage may be waiting for are made under the lock, and wake it. */
#define LOCKED(...) do { pthread_mutex_lock(&lock); __VA_ARGS__; pthread_cond_broadcast(&changed); pthread_mutex_unlock(&lock); } while (0)
#define SAY(...) (printf(__VA_ARGS__), fflush(stdout))

static long long nowMs(void) { struct timespec t; clock_gettime(CLOCK_REALTIME, &t); return t.tv_sec * 1000LL + t.tv_nsec / 1000000; }
static Window *find(intptr_t hwnd) { return hwnd > 0 && hwnd <= created && windows[hwnd - 1].live ? &windows[hwnd - 1] : NULL; }
static intptr_t newHandle(void) { return __sync_add_and_fetch(&handles, 1); }
static int length(const uint16_t *s) { int n = 0; while (s[n]) n++; return n; }

static Class *findClass(const uint16_t *name)
{
    for (int i = 0; i < MAX_CLASSES; i++)
        if (classes[i].name[0] && !memcmp(classes[i].name, name, (length(name) + 1) * 2)) return &classes[i];
    return NULL;
}

/* Appends UTF-16 text (count units, or up to its terminator when count < 0) to out as UTF-8. */
static void appendUtf8(const uint16_t *s, int count, char *out, size_t size)
{
    size_t n = strlen(out);
    for (int i = 0; (count < 0 ? s[i] != 0 : i < count) && n + 5 < size; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && (count < 0 || i + 1 < count) && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* kernel32 */
intptr_t GetModuleHandle(const uint16_t *name) { return 0x400000; }
uint32_t GetCurrentProcessId(void) { return (uint32_t)getpid(); }
intptr_t GetCurrentProcess(void) { return -1; }
intptr_t GetConsoleWindow(void) { return CONSOLE; }
int TerminateProcess(intptr_t process, uint32_t exitCode) { SAY("process terminated, exit code %u\n", exitCode); _exit((int)exitCode); }

/* user32: classes and windows */
void DisableProcessWindowsGhosting(void) { }

uint16_t RegisterClassEx(const WNDCLASSEX *wc)
{
    uint16_t atom = 0;
    LOCKED(
        for (int i = 0; i < MAX_CLASSES && !atom && length(wc->className) < 64 && !findClass(wc->className); i++)
            if (!classes[i].name[0])
            {
                memcpy(classes[i].name, wc->className, (length(wc->className) + 1) * 2);
                classes[i].proc = wc->proc;
                atom = (uint16_t)(i + 1);
            });
    return atom;
}

int UnregisterClass(const uint16_t *className, intptr_t instance)
{
    Class *cls;
    LOCKED(cls = findClass(className); if (cls) cls->name[0] = 0);
    return cls != NULL;
}

intptr_t CreateWindowEx(uint32_t exStyle, const uint16_t *className, const uint16_t *windowName, uint32_t style,
    int x, int y, int width, int height, intptr_t parent, intptr_t menu, intptr_t instance, intptr_t param)
{
    intptr_t hwnd = 0;
    LOCKED(
        Class *cls = findClass(className);
        if (cls && created < MAX_WINDOWS)
        {
            Window *w = &windows[created];
            memset(w, 0, sizeof *w);
            w->cls = *cls;
            w->exStyle = exStyle;
            w->visible = w->invalid = (style & WS_VISIBLE) != 0;
            w->rect = (RECT){ x, y, x + width, y + height };
            if (windowName) appendUtf8(windowName, -1, w->title, sizeof w->title);
            w->live = 1;
            hwnd = ++created;
        });
    return hwnd;
}

int SetLayeredWindowAttributes(intptr_t hwnd, int key, uint8_t alpha, uint32_t flags) { return find(hwnd) != NULL; }

int EnumWindows(WNDENUMPROC callback, intptr_t param)
{
    for (intptr_t hwnd = 1, last = created; hwnd <= last; hwnd++)
        if (find(hwnd) && !callback(hwnd, param)) break;
    return 1;
}

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid) { if (pid) *pid = (uint32_t)getpid(); return find(hwnd) ? 1 : 0; }
int IsWindowVisible(intptr_t hwnd) { Window *w = find(hwnd); return w && w->visible; }
int IsIconic(intptr_t hwnd) { Window *w = find(hwnd); return w && w->minimized; }

int GetClassName(intptr_t hwnd, uint16_t *name, int max)
{
    Window *w = find(hwnd);
    if (!w || max < 1) return 0;
    int n = length(w->cls.name) < max ? length(w->cls.name) : max - 1;
    memcpy(name, w->cls.name, n * 2);
    name[n] = 0;
    return n;
}

int GetWindowRect(intptr_t hwnd, RECT *rect) { Window *w = find(hwnd); if (w) *rect = w->rect; return w != NULL; }

int GetClientRect(intptr_t hwnd, RECT *rect)
{
    Window *w = find(hwnd);
    if (w) *rect = (RECT){ 0, 0, w->rect.right - w->rect.left, w->rect.bottom - w->rect.top };
    return w != NULL;
}

int GetWindowLongW(intptr_t hwnd, int index) { Window *w = find(hwnd); return w && index == GWL_EXSTYLE ? (int)w->exStyle : 0; }

int SetWindowLongW(intptr_t hwnd, int index, int value)
{
    int previous = GetWindowLongW(hwnd, index);
    Window *w = find(hwnd);
    if (w && index == GWL_EXSTYLE) w->exStyle = (uint32_t)value;
    return previous;
}

int SetWindowPos(intptr_t hwnd, intptr_t insertAfter, int x, int y, int cx, int cy, uint32_t flags)
{
    Window *w = find(hwnd);
    if (!w) return 0;
    LOCKED(
        if (!(flags & SWP_NOMOVE)) { w->rect.right += x - w->rect.left; w->rect.bottom += y - w->rect.top; w->rect.left = x; w->rect.top = y; }
        if (!(flags & SWP_NOSIZE)) { w->rect.right = w->rect.left + cx; w->rect.bottom = w->rect.top + cy; });
    return 1;
}

int ShowWindow(intptr_t hwnd, int cmd)
{
    int was;
    if (hwnd == CONSOLE)
    {
        was = consoleVisible;
        consoleVisible = cmd != 0;
        SAY(consoleVisible ? "console shown\n" : "console hidden\n");
        return was;
    }
    Window *w = find(hwnd);
    if (!w) return 0;
    was = w->visible;
    LOCKED(w->visible = cmd != 0; w->minimized = cmd == 2 || cmd == 6 || cmd == 7; w->invalid |= w->visible);
    SAY("[%s] %s\n", w->title, !w->visible ? "hidden" : w->minimized ? "minimized" : "shown");
    return was;
}

int GetCursorPos(POINT *p) { p->x = p->y = -32000; return 1; }
int GetSystemMetrics(int index) { return index == 0 ? 1920 : index == 1 ? 1080 : 0; }
intptr_t LoadCursor(intptr_t instance, intptr_t name) { return newHandle(); }

/* user32: messages */
int GetMessage(MSG *msg, intptr_t hwnd, uint32_t filterMin, uint32_t filterMax)
{
    memset(msg, 0, sizeof *msg);
    pthread_mutex_lock(&lock);
    for (;;)
    {
        long long now = nowMs(), next = -1;
        if (quitPosted) { quitPosted = 0; msg->message = WM_QUIT; break; }
        if (queued) { *msg = queue[0]; memmove(queue, queue + 1, --queued * sizeof *msg); break; }
        for (int i = 0; i < created && !msg->message; i++)
            if (windows[i].live && windows[i].visible && windows[i].invalid) { msg->hwnd = i + 1; msg->message = WM_PAINT; }
        for (int i = 0; i < created && !msg->message; i++)
        {
            Window *w = &windows[i];
            if (!w->live || !w->timerMs) continue;
            if (w->timerDue <= now) { msg->hwnd = i + 1; msg->message = WM_TIMER; msg->wParam = w->timerId; w->timerDue = now + w->timerMs; }
            else if (next < 0 || w->timerDue < next) next = w->timerDue;
        }
        if (msg->message) break;
        if (next < 0) pthread_cond_wait(&changed, &lock);
        else { struct timespec until = { next / 1000, next % 1000 * 1000000 }; pthread_cond_timedwait(&changed, &lock, &until); }
    }
    msg->time = (uint32_t)nowMs();
    pthread_mutex_unlock(&lock);
    return msg->message != WM_QUIT;
}

int TranslateMessage(const MSG *msg) { return 0; }
intptr_t DispatchMessage(const MSG *msg) { Window *w = find(msg->hwnd); return w ? w->cls.proc(msg->hwnd, msg->message, msg->wParam, msg->lParam) : 0; }
void PostQuitMessage(int exitCode) { LOCKED(quitPosted = 1); }

int PostMessage(intptr_t hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    int posted;
    LOCKED(posted = find(hwnd) && queued < MAX_QUEUED; if (posted) queue[queued++] = (MSG){ hwnd, msg, wParam, lParam, 0, { 0, 0 } });
    return posted;
}

intptr_t SendMessageTimeout(intptr_t hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam, uint32_t flags, uint32_t timeoutMs, intptr_t *result)
{
    if (result) *result = 0;
    return find(hwnd) != NULL;
}

intptr_t DefWindowProc(intptr_t hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    Window *w = find(hwnd);
    if (w && msg == WM_PAINT) w->invalid = 0;
    if (w && msg == WM_CLOSE)
    {
        w->cls.proc(hwnd, WM_DESTROY, 0, 0);
        w->live = 0;
        SAY("[%s] closed\n", w->title);
    }
    return 0;
}

int InvalidateRect(intptr_t hwnd, const RECT *rect, int erase) { Window *w = find(hwnd); if (w) LOCKED(w->invalid = 1); return w != NULL; }
int UpdateWindow(intptr_t hwnd) { Window *w = find(hwnd); if (w && w->visible && w->invalid) w->cls.proc(hwnd, WM_PAINT, 0, 0); return w != NULL; }

intptr_t SetTimer(intptr_t hwnd, intptr_t id, uint32_t elapseMs, void *callback)
{
    Window *w = find(hwnd);
    if (!w) return 0;
    LOCKED(w->timerId = id; w->timerMs = elapseMs; w->timerDue = nowMs() + elapseMs);
    return id;
}

int KillTimer(intptr_t hwnd, intptr_t id) { Window *w = find(hwnd); if (w && w->timerId == id) LOCKED(w->timerMs = 0); return w != NULL; }

/* user32: painting. One window paints at a time, on the overlay's thread. */
intptr_t BeginPaint(intptr_t hwnd, PAINTSTRUCT *ps)
{
    Window *w = find(hwnd);
    if (!w) return 0;
    memset(ps, 0, sizeof *ps);
    GetClientRect(hwnd, &ps->paint);
    w->invalid = 0;
    frame[0] = 0;
    return ps->hdc = newHandle();
}

int DrawText(intptr_t hdc, const uint16_t *text, int count, RECT *rect, uint32_t format)
{
    if (!text || !text[0] || !count) return 0;
    if (frame[0]) strncat(frame, " | ", sizeof frame - strlen(frame) - 1);
    appendUtf8(text, count, frame, sizeof frame);
    return 16;
}

int EndPaint(intptr_t hwnd, const PAINTSTRUCT *ps)
{
    Window *w = find(hwnd);
    char line[sizeof w->shown];
    if (!w) return 0;
    snprintf(line, sizeof line, "[%s %dx%d at %d,%d] %s", w->title, w->rect.right - w->rect.left,
        w->rect.bottom - w->rect.top, w->rect.left, w->rect.top, frame);
    if (strcmp(line, w->shown)) { strcpy(w->shown, line); SAY("%s\n", line); }
    return 1;
}

int FillRect(intptr_t hdc, const RECT *rect, intptr_t brush) { return 1; }
int FrameRect(intptr_t hdc, const RECT *rect, intptr_t brush) { return 1; }

/* gdi32: counted handles that draw nothing */
intptr_t CreateSolidBrush(int color) { return newHandle(); }
intptr_t CreatePen(int style, int width, int color) { return newHandle(); }
intptr_t CreateCompatibleDC(intptr_t hdc) { return newHandle(); }
intptr_t CreateCompatibleBitmap(intptr_t hdc, int width, int height) { return newHandle(); }
intptr_t CreateFont(int height, int width, int escapement, int orientation, int weight, uint32_t italic, uint32_t underline,
    uint32_t strikeOut, uint32_t charSet, uint32_t outPrecision, uint32_t clipPrecision, uint32_t quality,
    uint32_t pitchAndFamily, const uint16_t *faceName)
{
    return newHandle();
}
int DeleteObject(intptr_t obj) { return obj != 0; }
int DeleteDC(intptr_t hdc) { return hdc != 0; }
intptr_t SelectObject(intptr_t hdc, intptr_t obj) { return obj; }
int BitBlt(intptr_t dst, int x, int y, int w, int h, intptr_t src, int sx, int sy, uint32_t rop) { return 1; }
int MoveToEx(intptr_t hdc, int x, int y, POINT *previous) { return 1; }
int LineTo(intptr_t hdc, int x, int y) { return 1; }
int SetBkMode(intptr_t hdc, int mode) { return 2; }
int SetTextColor(intptr_t hdc, int color) { return 0; }
