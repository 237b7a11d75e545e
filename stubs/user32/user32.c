/*
 * Stand-in for Windows' user32.dll, which is not on these machines: the four calls that the robot makes,
 * answered from the X display that DISPLAY names (Xvfb). A window handle is an X window id.
 * Built by gcc into libuser32.so, where Mono finds it for DllImport("user32.dll").
 */
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;

#define MOUSEEVENTF_LEFTDOWN 0x0002
#define MOUSEEVENTF_LEFTUP 0x0004

static int failed;

/* Xlib's default error handler ends the process: an unknown window id only makes the call fail. */
static int on_error(Display *display, XErrorEvent *error)
{
    failed = 1;
    return 0;
}

static Display *open_display(void)
{
    static Display *display;
    if (!display)
    {
        display = XOpenDisplay(NULL);
        XSetErrorHandler(on_error);
    }
    return display;
}

int GetWindowRect(unsigned long hWnd, RECT *rect)
{
    Display *display = open_display();
    XWindowAttributes attributes;
    Window child;
    int x, y;
    if (!display)
    {
        return 0;
    }
    failed = 0;
    if (!XGetWindowAttributes(display, hWnd, &attributes)
        || !XTranslateCoordinates(display, hWnd, attributes.root, 0, 0, &x, &y, &child) || failed)
    {
        return 0;
    }
    rect->left = x;
    rect->top = y;
    rect->right = x + attributes.width;
    rect->bottom = y + attributes.height;
    return 1;
}

int GetCursorPos(POINT *point)
{
    Display *display = open_display();
    Window root, child;
    int x, y;
    unsigned int mask;
    if (!display || !XQueryPointer(display, DefaultRootWindow(display), &root, &child, &point->x, &point->y, &x, &y, &mask))
    {
        return 0;
    }
    return 1;
}

int SetCursorPos(int x, int y)
{
    Display *display = open_display();
    if (!display)
    {
        return 0;
    }
    XWarpPointer(display, None, DefaultRootWindow(display), 0, 0, 0, 0, x, y);
    XSync(display, False);
    return 1;
}

void mouse_event(int flags, int dx, int dy, int data, int extra)
{
    Display *display = open_display();
    if (!display)
    {
        return;
    }
    if (flags & MOUSEEVENTF_LEFTDOWN)
    {
        XTestFakeButtonEvent(display, 1, True, CurrentTime);
    }
    if (flags & MOUSEEVENTF_LEFTUP)
    {
        XTestFakeButtonEvent(display, 1, False, CurrentTime);
    }
    XSync(display, False);
}
