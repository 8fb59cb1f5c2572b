/*
 * Stand-in for user32.dll on X11, built as libuser32.dll.so so that DllImport("user32.dll") finds it
 * through LD_LIBRARY_PATH. It holds only the functions that the library calls: top-level windows are
 * the children of the root window, a window's process is its _NET_WM_PID, and EVENT_OBJECT_SHOW is
 * the root window's MapNotify. As on Windows, UnhookWinEvent fails on any thread but the one that
 * called SetWinEventHook; until it succeeds, the hook's thread, named WinEventHook, runs on.
 */
#define _GNU_SOURCE
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

#define SM_CXSCREEN 0
#define SM_CYSCREEN 1
#define SW_HIDE 0
#define SWP_NOMOVE 0x0002
#define EVENT_OBJECT_SHOW 0x8002
#define OBJID_WINDOW 0

typedef int (*EnumWindowsProc)(intptr_t hwnd, intptr_t lparam);
typedef void (*WinEventProc)(void *hook, uint32_t event, intptr_t hwnd, int32_t idObject,
                             int32_t idChild, uint32_t idEventThread, uint32_t dwmsEventTime);

struct hook {
    Display *display;
    WinEventProc proc;
    pthread_t thread;
    pthread_t owner;
    int stop[2];
};

static pthread_once_t once = PTHREAD_ONCE_INIT;
static Display *shared;

/* A window that is gone by the time it is asked about is no reason to end the process. */
static int ignore_error(Display *display, XErrorEvent *error) { return 0; }

static void open_shared(void)
{
    XInitThreads();
    XSetErrorHandler(ignore_error);
    shared = XOpenDisplay(NULL);
}

static Display *display(void)
{
    pthread_once(&once, open_shared);
    return shared;
}

int EnumWindows(EnumWindowsProc proc, intptr_t lparam)
{
    Display *d = display();
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count))
        return 0;
    for (unsigned int i = 0; i < count && proc((intptr_t)children[i], lparam); i++)
        ;
    if (children)
        XFree(children);
    return 1;
}

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *processId)
{
    Display *d = display();
    Atom type;
    int format;
    unsigned long items, after;
    unsigned char *data = NULL;
    *processId = 0;
    if (d && XGetWindowProperty(d, (Window)hwnd, XInternAtom(d, "_NET_WM_PID", False), 0, 1, False,
                                XA_CARDINAL, &type, &format, &items, &after, &data) == Success
        && data && items == 1)
        *processId = (uint32_t)*(unsigned long *)data;
    if (data)
        XFree(data);
    return *processId;
}

int GetWindowTextW(intptr_t hwnd, uint16_t *text, int count)
{
    Display *d = display();
    char *name = NULL;
    int length = 0;
    if (count <= 0)
        return 0;
    /* WM_NAME is Latin-1, whose characters have the same values in UTF-16. */
    if (d && XFetchName(d, (Window)hwnd, &name) && name)
    {
        for (; name[length] && length < count - 1; length++)
            text[length] = (unsigned char)name[length];
        XFree(name);
    }
    text[length] = 0;
    return length;
}

int SetWindowPos(intptr_t hwnd, intptr_t insertAfter, int x, int y, int cx, int cy, uint32_t flags)
{
    Display *d = display();
    if (!d)
        return 0;
    if (flags & SWP_NOMOVE)
        XResizeWindow(d, (Window)hwnd, cx, cy);
    else
        XMoveResizeWindow(d, (Window)hwnd, x, y, cx, cy);
    XFlush(d);
    return 1;
}

int ShowWindow(intptr_t hwnd, int cmdShow)
{
    Display *d = display();
    if (!d)
        return 0;
    if (cmdShow == SW_HIDE)
        XUnmapWindow(d, (Window)hwnd);
    else
        XMapWindow(d, (Window)hwnd);
    XFlush(d);
    return 1;
}

int GetSystemMetrics(int index)
{
    Display *d = display();
    if (!d)
        return 0;
    if (index == SM_CXSCREEN)
        return DisplayWidth(d, DefaultScreen(d));
    if (index == SM_CYSCREEN)
        return DisplayHeight(d, DefaultScreen(d));
    return 0;
}

static uint32_t milliseconds(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000);
}

/* Reports each window mapped on the root window until UnhookWinEvent writes to the stop pipe. */
static void *watch(void *argument)
{
    struct hook *hook = argument;
    struct pollfd fds[2] = {{ConnectionNumber(hook->display), POLLIN, 0}, {hook->stop[0], POLLIN, 0}};
    XEvent event;
    for (;;)
    {
        while (XPending(hook->display))
        {
            XNextEvent(hook->display, &event);
            if (event.type == MapNotify)
                hook->proc(hook, EVENT_OBJECT_SHOW, (intptr_t)event.xmap.window, OBJID_WINDOW, 0, 0,
                           milliseconds());
        }
        if (poll(fds, 2, -1) < 0 || fds[1].revents)
            return NULL;
    }
}

void *SetWinEventHook(uint32_t eventMin, uint32_t eventMax, void *module, WinEventProc proc,
                      uint32_t idProcess, uint32_t idThread, uint32_t flags)
{
    struct hook *hook;
    if (!display())
        return NULL;
    hook = calloc(1, sizeof *hook);
    hook->proc = proc;
    hook->display = XOpenDisplay(NULL);
    if (!hook->display || pipe(hook->stop) != 0)
    {
        if (hook->display)
            XCloseDisplay(hook->display);
        free(hook);
        return NULL;
    }
    /* Listening starts before this returns, so no window mapped after it is missed. */
    XSelectInput(hook->display, DefaultRootWindow(hook->display), SubstructureNotifyMask);
    XSync(hook->display, False);
    pthread_create(&hook->thread, NULL, watch, hook);
    pthread_setname_np(hook->thread, "WinEventHook");
    hook->owner = pthread_self();
    return hook;
}

int UnhookWinEvent(void *handle)
{
    struct hook *hook = handle;
    if (!hook || !pthread_equal(hook->owner, pthread_self()))
        return 0;
    if (write(hook->stop[1], "", 1) != 1)
        return 0;
    pthread_join(hook->thread, NULL);
    XCloseDisplay(hook->display);
    close(hook->stop[0]);
    close(hook->stop[1]);
    free(hook);
    return 1;
}
