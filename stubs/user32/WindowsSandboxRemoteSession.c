/*
 * Stand-in for the Windows Sandbox client (WindowsSandboxRemoteSession): maps one top-level X window
 * titled "Windows Sandbox", or the title given as its argument, with _NET_WM_PID set, prints a line
 * on stdout for each map, unmap and change of place or size of that window, and runs until killed.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    Display *d = XOpenDisplay(NULL);
    Window window;
    long pid = getpid();
    XEvent event;
    if (!d)
    {
        fprintf(stderr, "no display\n");
        return 1;
    }
    window = XCreateSimpleWindow(d, DefaultRootWindow(d), 100, 100, 640, 480, 0, 0, 0);
    XStoreName(d, window, argc > 1 ? argv[1] : "Windows Sandbox");
    XChangeProperty(d, window, XInternAtom(d, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace,
                    (unsigned char *)&pid, 1);
    XSelectInput(d, window, StructureNotifyMask);
    XMapWindow(d, window);
    for (;;)
    {
        XNextEvent(d, &event);
        if (event.type == MapNotify)
            printf("map\n");
        else if (event.type == UnmapNotify)
            printf("unmap\n");
        else if (event.type == ConfigureNotify)
            printf("configure %d %d %d %d\n", event.xconfigure.x, event.xconfigure.y,
                   event.xconfigure.width, event.xconfigure.height);
        fflush(stdout);
    }
}
