/*
 * Stand-in for the Windows user32.dll and kernel32.dll entry points that ValleMex.exe calls and
 * Mono does not provide on Linux. Built by user32.targets into libuser32.so; ValleMex.exe.config
 * maps user32.dll and kernel32.dll to it with <dllmap>. Only the functions the program calls are
 * here, each doing what it can on an X11 host:
 *
 *   RegisterWindowMessage      - a message id 0xC000 + the X server atom of the name, so every
 *                                process on the same display gets the same id for the same name
 *                                (Windows keeps registered messages in a global atom table too).
 *                                0 when no display can be opened (Windows returns 0 on failure).
 *   PostMessage                - sends the message as an X ClientMessage of type
 *                                _SWF_PostMessageAtom, which Mono's Windows Forms (XplatUIX11)
 *                                takes off its event queue and hands to the window's WndProc.
 *                                HWND_BROADCAST (0xFFFF) goes to every top-level window on the
 *                                display. Returns 0 when no display can be opened.
 *   RegisterDeviceNotification - keeps the recipient and returns a handle for it. No device
 *                                events exist on this host, so no WM_DEVICECHANGE is ever sent.
 *   UnregisterDeviceNotification - frees that handle; FALSE for a NULL handle.
 *   ShowWindow                 - does nothing and returns FALSE: Mono keeps its own visibility
 *                                state for its windows, which a native call cannot change, so a
 *                                form shown only through ShowWindow stays hidden.
 *   BringWindowToTop           - raises the window's top-level X window. TRUE when a display is
 *                                open.
 *   SetForegroundWindow        - raises it and gives it the input focus. TRUE when a display is
 *                                open.
 *   GetForegroundWindow        - the X window that has the input focus, or NULL.
 *   GetWindowThreadProcessId   - X does not know which thread made a window: 0, as Windows
 *                                answers for an unknown window; *processId is left alone.
 *   AttachThreadInput          - there are no per-thread input queues to join: FALSE.
 *   AllocConsole (kernel32)    - the process already writes to the standard streams it was
 *                                started with; nothing is created. Returns TRUE.
 *   GlobalMemoryStatusEx (kernel32) - physical memory and swap (as the page file) from Linux's
 *                                sysinfo(); the virtual figures are the user address space size
 *                                (not measured). FALSE when dwLength is wrong.
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/sysinfo.h>

/* libX11 is loaded at run time (libX11.so.6, which Mono's Windows Forms uses too), so building
   needs no X11 headers; these are the few Xlib declarations used below. */
typedef struct _XDisplay Display;
typedef unsigned long Window;
typedef unsigned long Atom;
typedef struct {
    int type;
    unsigned long serial;
    int send_event;
    Display *display;
    Window window;
    Atom message_type;
    int format;
    union { char b[20]; short s[10]; long l[5]; } data;
} XClientMessageEvent;
typedef union { int type; XClientMessageEvent xclient; long pad[24]; } XEvent;
typedef int (*XErrorHandler)(Display *, void *);
#define ClientMessage 33
#define False 0
#define NoEventMask 0L

static Display *(*XOpenDisplay)(const char *);
static int (*XSync)(Display *, int);
static XErrorHandler (*XSetErrorHandler)(XErrorHandler);
static Atom (*XInternAtom)(Display *, const char *, int);
static Window (*XDefaultRootWindow)(Display *);
static int (*XQueryTree)(Display *, Window, Window *, Window *, Window **, unsigned int *);
static int (*XFree)(void *);
static int (*XSendEvent)(Display *, Window, int, long, XEvent *);
static int (*XRaiseWindow)(Display *, Window);
static int (*XSetInputFocus)(Display *, Window, int, unsigned long);
static int (*XGetInputFocus)(Display *, Window *, int *);

static int load_x11(void)
{
    static void *lib;
    if (lib == NULL && (lib = dlopen("libX11.so.6", RTLD_NOW)) != NULL) {
        XOpenDisplay = dlsym(lib, "XOpenDisplay");
        XSync = dlsym(lib, "XSync");
        XSetErrorHandler = dlsym(lib, "XSetErrorHandler");
        XInternAtom = dlsym(lib, "XInternAtom");
        XDefaultRootWindow = dlsym(lib, "XDefaultRootWindow");
        XQueryTree = dlsym(lib, "XQueryTree");
        XFree = dlsym(lib, "XFree");
        XSendEvent = dlsym(lib, "XSendEvent");
        XRaiseWindow = dlsym(lib, "XRaiseWindow");
        XSetInputFocus = dlsym(lib, "XSetInputFocus");
        XGetInputFocus = dlsym(lib, "XGetInputFocus");
    }
    return lib != NULL;
}

typedef int BOOL;
typedef void *HWND;
typedef uintptr_t WPARAM;
typedef intptr_t LPARAM;
typedef uint16_t WCHAR;

#define HWND_BROADCAST ((HWND)0xFFFF)

/* One connection, opened on first use and kept for the life of the process: an X server that
   loses its last client resets and forgets its atoms, so registered message ids would change.
   A window that goes away while it is being looked at gives BadWindow, and Xlib's default
   handler would end the process, so errors are ignored during these calls and the previous
   handler (Mono's) is put back afterwards. Calls are serialised on the one connection. */
static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *x_display;
static XErrorHandler saved_handler;
static int ignore_error(Display *d, void *e) { (void)d; (void)e; return 0; }

static Display *open_display(void)
{
    pthread_mutex_lock(&x_lock);
    if (x_display == NULL && load_x11())
        x_display = XOpenDisplay(NULL);
    if (x_display == NULL) {
        pthread_mutex_unlock(&x_lock);
        return NULL;
    }
    saved_handler = XSetErrorHandler(ignore_error);
    return x_display;
}

static void close_display(Display *d)
{
    XSync(d, False); /* sends the events and collects any errors before the handler goes back */
    XSetErrorHandler(saved_handler);
    pthread_mutex_unlock(&x_lock);
}

/* UTF-16 (Mono's marshalling for CharSet.Unicode, as SingleInstance declares it) to a malloc'd
   Latin-1 string. */
static char *narrow(const WCHAR *s)
{
    size_t n = 0, i;
    char *r;
    if (s == NULL)
        return NULL;
    while (s[n])
        n++;
    r = malloc(n + 1);
    for (i = 0; i < n; i++)
        r[i] = s[i] < 256 ? (char)s[i] : '?';
    r[n] = 0;
    return r;
}

static unsigned int register_message(const char *name)
{
    Display *d;
    Atom a;
    char buf[512] = "_WIN32_REGISTERED_MESSAGE_";
    if (name == NULL || name[0] == 0)
        return 0;
    d = open_display();
    if (d == NULL)
        return 0;
    strncat(buf, name, sizeof(buf) - strlen(buf) - 1);
    a = XInternAtom(d, buf, False);
    close_display(d);
    return a ? 0xC000 + (unsigned int)(a & 0x3FFF) : 0;
}

unsigned int RegisterWindowMessageW(const WCHAR *name)
{
    char *s = narrow(name);
    unsigned int r = register_message(s);
    free(s);
    return r;
}

/* The Mono handle of a top-level X window: Mono's Control.Handle is the client window, the
   first child of the top-level ("whole") window. */
static Window client_of(Display *d, Window w)
{
    Window root, parent, *children = NULL, c = 0;
    unsigned int n = 0;
    if (XQueryTree(d, w, &root, &parent, &children, &n) && n > 0)
        c = children[0];
    if (children)
        XFree(children);
    return c;
}

static void post_to(Display *d, Atom type, Window w, unsigned int msg, WPARAM wParam, LPARAM lParam)
{
    XEvent ev;
    memset(&ev, 0, sizeof(ev));
    ev.xclient.type = ClientMessage;
    ev.xclient.display = d;
    ev.xclient.window = w;
    ev.xclient.message_type = type;
    ev.xclient.format = 32;
    /* XplatUIX11 reads ptr1..ptr4 as hwnd, message, wParam, lParam. */
    ev.xclient.data.l[0] = (long)w;
    ev.xclient.data.l[1] = (long)msg;
    ev.xclient.data.l[2] = (long)wParam;
    ev.xclient.data.l[3] = (long)lParam;
    XSendEvent(d, w, False, NoEventMask, &ev);
}

BOOL PostMessage(HWND hWnd, unsigned int msg, WPARAM wParam, LPARAM lParam)
{
    Display *d;
    Atom type;
    Window root, parent, *children = NULL, c;
    unsigned int n = 0, i;
    d = open_display();
    if (d == NULL)
        return 0;
    type = XInternAtom(d, "_SWF_PostMessageAtom", False);
    if (hWnd == HWND_BROADCAST) {
        if (XQueryTree(d, XDefaultRootWindow(d), &root, &parent, &children, &n))
            for (i = 0; i < n; i++)
                if ((c = client_of(d, children[i])) != 0)
                    post_to(d, type, c, msg, wParam, lParam);
        if (children)
            XFree(children);
    } else {
        post_to(d, type, (Window)(uintptr_t)hWnd, msg, wParam, lParam);
    }
    close_display(d);
    return 1;
}

void *RegisterDeviceNotification(HWND recipient, void *filter, int flags)
{
    HWND *h = malloc(sizeof(HWND));
    (void)filter;
    (void)flags;
    *h = recipient;
    return h;
}

BOOL UnregisterDeviceNotification(void *handle)
{
    if (handle == NULL)
        return 0;
    free(handle);
    return 1;
}

BOOL ShowWindow(HWND hWnd, int nCmdShow)
{
    (void)hWnd;
    (void)nCmdShow;
    return 0;
}

/* The top-level X window of a Mono handle (the client window's parent). */
static Window top_of(Display *d, Window w)
{
    Window root, parent = 0, *children = NULL;
    unsigned int n = 0;
    if (XQueryTree(d, w, &root, &parent, &children, &n) && children)
        XFree(children);
    return parent != 0 && parent != root ? parent : w;
}

BOOL BringWindowToTop(HWND hWnd)
{
    Display *d = open_display();
    if (d == NULL)
        return 0;
    XRaiseWindow(d, top_of(d, (Window)(uintptr_t)hWnd));
    close_display(d);
    return 1;
}

BOOL SetForegroundWindow(HWND hWnd)
{
    Display *d = open_display();
    Window top;
    if (d == NULL)
        return 0;
    top = top_of(d, (Window)(uintptr_t)hWnd);
    XRaiseWindow(d, top);
    XSetInputFocus(d, top, 2 /* RevertToParent */, 0 /* CurrentTime */);
    close_display(d);
    return 1;
}

HWND GetForegroundWindow(void)
{
    Display *d = open_display();
    Window focus = 0;
    int revert;
    if (d == NULL)
        return NULL;
    XGetInputFocus(d, &focus, &revert);
    close_display(d);
    return focus > 1 ? (HWND)(uintptr_t)focus : NULL; /* 0 is None, 1 is PointerRoot */
}

unsigned int GetWindowThreadProcessId(HWND hWnd, unsigned int *processId)
{
    (void)hWnd;
    (void)processId;
    return 0;
}

BOOL AttachThreadInput(unsigned int idAttach, unsigned int idAttachTo, BOOL attach)
{
    (void)idAttach;
    (void)idAttachTo;
    (void)attach;
    return 0;
}

BOOL AllocConsole(void)
{
    return 1;
}

typedef struct {
    uint32_t dwLength;
    uint32_t dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    struct sysinfo si;
    if (m == NULL || m->dwLength != sizeof(MEMORYSTATUSEX) || sysinfo(&si) != 0)
        return 0;
    m->ullTotalPhys = (uint64_t)si.totalram * si.mem_unit;
    m->ullAvailPhys = (uint64_t)si.freeram * si.mem_unit;
    m->ullTotalPageFile = m->ullTotalPhys + (uint64_t)si.totalswap * si.mem_unit;
    m->ullAvailPageFile = m->ullAvailPhys + (uint64_t)si.freeswap * si.mem_unit;
    m->dwMemoryLoad = m->ullTotalPhys ? (uint32_t)(100 - m->ullAvailPhys * 100 / m->ullTotalPhys) : 0;
    m->ullTotalVirtual = (uint64_t)1 << (sizeof(void *) == 8 ? 47 : 31);
    m->ullAvailVirtual = m->ullTotalVirtual;
    m->ullAvailExtendedVirtual = 0;
    return 1;
}
