/* Stand-in for Windows' user32.dll off Windows (libuser32.so beside hubtools.exe): the Windows
   desktop and mouse are the X11 desktop of $DISPLAY, whose root window plays the desktop.
   - SetWindowsHookEx (one low-level mouse hook at a time): while the hooking thread waits in
     GetMessage, left-button presses and releases anywhere on the display (XInput2 raw events on
     the root window) go to the hook procedure with the pointer's root position. Raw events carry
     no position, so it is the pointer's when the event is read, not when the button moved.
   - GetMessage / PostThreadMessage: a message queue (a pipe) for each thread.
   - WindowFromPoint, GetClassName, GetParent: the display's windows; the root's class is
     "Progman", another window's the class of its WM_CLASS. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XInput2.h>
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

#define WM_QUIT 0x0012
#define WM_LBUTTONDOWN 0x0201
#define WM_LBUTTONUP 0x0202

typedef struct { int32_t x, y; } POINT;
typedef struct { POINT pt; uint32_t mouseData, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; POINT pt; } MSG;
typedef intptr_t (*HOOKPROC)(int code, uintptr_t w, intptr_t l);

int SetProcessDPIAware(void) { return 1; }

static int ignore_error(Display *d, XErrorEvent *e) { return 0; }

static Display *open_display(void) {
    XSetErrorHandler(ignore_error); /* a window gone meanwhile is not fatal, as on Windows */
    return XOpenDisplay(NULL);
}

/* The connection for window queries, opened at first use. */
static Display *desktop(void) {
    static Display *d;
    if (!d) d = open_display();
    return d;
}

typedef struct { Display *dpy; HOOKPROC proc; pid_t tid; int xi; } Hook;
static Hook *hook;

void *SetWindowsHookEx(int id, HOOKPROC proc, void *module, uint32_t thread) {
    int event, error, major = 2, minor = 2;
    unsigned char bits[XIMaskLen(XI_LASTEVENT)] = { 0 };
    XIEventMask mask = { XIAllMasterDevices, sizeof bits, bits };
    Display *d = open_display();
    if (!d) return NULL;
    Hook *h = calloc(1, sizeof *h);
    h->dpy = d; h->proc = proc; h->tid = gettid();
    if (XQueryExtension(d, "XInputExtension", &h->xi, &event, &error) && XIQueryVersion(d, &major, &minor) == Success) {
        XISetMask(bits, XI_RawButtonPress);
        XISetMask(bits, XI_RawButtonRelease);
        XISelectEvents(d, DefaultRootWindow(d), &mask, 1);
        XFlush(d);
    }
    return hook = h;
}

int UnhookWindowsHookEx(Hook *h) {
    if (!h) return 0;
    if (hook == h) hook = NULL;
    XCloseDisplay(h->dpy);
    free(h);
    return 1;
}

intptr_t CallNextHookEx(void *h, int code, uintptr_t w, intptr_t l) { return 0; }

static void mouse_event(Hook *h) {
    XEvent e;
    XGenericEventCookie *c = &e.xcookie;
    XNextEvent(h->dpy, &e);
    if (c->type != GenericEvent || c->extension != h->xi || !XGetEventData(h->dpy, c)) return;
    XIRawEvent *raw = c->data;
    int left = (c->evtype == XI_RawButtonPress || c->evtype == XI_RawButtonRelease) && raw->detail == 1;
    MSLLHOOKSTRUCT ms = { { 0, 0 }, 0, 0, (uint32_t)raw->time, 0 };
    uint32_t msg = c->evtype == XI_RawButtonPress ? WM_LBUTTONDOWN : WM_LBUTTONUP;
    XFreeEventData(h->dpy, c);
    if (!left) return;
    Window root, child;
    int wx, wy;
    unsigned int keys;
    XQueryPointer(h->dpy, DefaultRootWindow(h->dpy), &root, &child, &ms.pt.x, &ms.pt.y, &wx, &wy, &keys);
    h->proc(0, msg, (intptr_t)&ms);
}

typedef struct Queue { pid_t tid; int fd[2]; struct Queue *next; } Queue;
static pthread_mutex_t queues_lock = PTHREAD_MUTEX_INITIALIZER;
static Queue *queues;

static Queue *queue_of(pid_t tid) {
    pthread_mutex_lock(&queues_lock);
    Queue *q = queues;
    while (q && q->tid != tid) q = q->next;
    if (!q && (q = calloc(1, sizeof *q))) {
        q->tid = tid;
        if (pipe(q->fd)) { free(q); q = NULL; }
        else { q->next = queues; queues = q; }
    }
    pthread_mutex_unlock(&queues_lock);
    return q;
}

int PostThreadMessage(uint32_t thread, uint32_t message, uintptr_t w, intptr_t l) {
    Queue *q = queue_of((pid_t)thread);
    MSG m = { NULL, message, w, l, 0, { 0, 0 } };
    return q && write(q->fd[1], &m, sizeof m) == sizeof m;
}

/* Blocks until a message is posted to this thread: 0 for WM_QUIT, else 1; -1 on failure. */
int GetMessage(MSG *m, void *hwnd, uint32_t min, uint32_t max) {
    Queue *q = queue_of(gettid());
    if (!q) return -1;
    for (;;) {
        Hook *h = hook && hook->tid == q->tid ? hook : NULL;
        while (h && XPending(h->dpy)) mouse_event(h);
        struct pollfd p[2] = { { q->fd[0], POLLIN, 0 }, { h ? ConnectionNumber(h->dpy) : -1, POLLIN, 0 } };
        if (poll(p, 2, -1) < 0 && errno != EINTR) return -1;
        if (p[0].revents & POLLIN) {
            if (read(q->fd[0], m, sizeof *m) != sizeof *m) return -1;
            return m->message != WM_QUIT;
        }
    }
}

void *WindowFromPoint(POINT p) {
    Display *d = desktop();
    Window child = None;
    int x, y;
    if (!d) return NULL;
    XTranslateCoordinates(d, DefaultRootWindow(d), DefaultRootWindow(d), p.x, p.y, &x, &y, &child);
    return (void *)(child ? child : DefaultRootWindow(d));
}

int GetClassName(void *hwnd, uint16_t *out, int size) {
    Display *d = desktop();
    XClassHint hint = { NULL, NULL };
    const char *name = NULL;
    int n = 0;
    if (!d || !hwnd || size <= 0) return 0;
    if ((Window)hwnd == DefaultRootWindow(d)) name = "Progman";
    else if (XGetClassHint(d, (Window)hwnd, &hint)) name = hint.res_class;
    for (; name && name[n] && n < size - 1; n++) out[n] = (unsigned char)name[n];
    out[n] = 0;
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    return n;
}

void *GetParent(void *hwnd) {
    Display *d = desktop();
    Window root, parent = None, *children = NULL;
    unsigned int count;
    if (!d || !hwnd || !XQueryTree(d, (Window)hwnd, &root, &parent, &children, &count)) return NULL;
    if (children) XFree(children);
    return parent == root ? NULL : (void *)parent;
}
