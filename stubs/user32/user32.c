/* Stand-in for Windows' user32.dll, for running SELDAREN Windows Restore under Mono on an
   X display; it is not part of the program, which calls the real user32.dll on Windows.
   It exports just the calls NativeMethods declares, working on the display's real windows:
   an HWND is an X window id and the top-level windows are the root window's children.
   Built into libuser32.dll.so, the name Mono looks for "user32.dll" under (see README). */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <iconv.h>
#include <stdint.h>
#include <string.h>

typedef int (*EnumWindowsProc)(void *window, intptr_t parameter);
typedef struct { int32_t length, flags, show_cmd, min_x, min_y, max_x, max_y, left, top, right, bottom; } Placement;

static Display *dpy;
static XErrorHandler previous_handler;

/* A window that has gone away is an error reply; the call then fails as on Windows. */
static int ignore_errors(Display *display, XErrorEvent *error)
{
    return display == dpy || !previous_handler ? 0 : previous_handler(display, error);
}

static Display *display(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL)))
        previous_handler = XSetErrorHandler(ignore_errors);
    return dpy;
}

static int attributes(void *window, XWindowAttributes *result)
{
    return display() && window && XGetWindowAttributes(dpy, (Window)window, result);
}

static unsigned char *property(void *window, const char *name, Atom type, unsigned long *count)
{
    Atom actual;
    int format;
    unsigned long after;
    unsigned char *data = NULL;
    XGetWindowProperty(dpy, (Window)window, XInternAtom(dpy, name, False), 0, 4096, False, type, &actual, &format, count, &after, &data);
    if (data && !*count) {
        XFree(data);
        data = NULL;
    }
    return data;
}

/* Copies UTF-8 text as UTF-16 into buffer (size units with the terminator; none when size is 0)
   and returns its length in UTF-16 units, as the Unicode user32 calls do. */
static int copy_text(const char *text, uint16_t *buffer, int size)
{
    static uint16_t units[8192];
    char *in = (char *)(text ? text : ""), *out = (char *)units;
    size_t in_left = strlen(in), out_left = sizeof units;
    iconv_t convert = iconv_open("UTF-16LE", "UTF-8");
    iconv(convert, &in, &in_left, &out, &out_left);
    iconv_close(convert);
    int length = (int)((uint16_t *)out - units);
    if (size > 0) {
        length = length < size ? length : size - 1;
        memcpy(buffer, units, length * sizeof *units);
        buffer[length] = 0;
    }
    return length;
}

int IsWindow(void *window)
{
    XWindowAttributes result;
    return attributes(window, &result);
}

static int copy_title(void *window, uint16_t *buffer, int size)
{
    unsigned long count = 0;
    char *title = NULL;
    if (!IsWindow(window))
        return 0;
    if (!(title = (char *)property(window, "_NET_WM_NAME", XInternAtom(dpy, "UTF8_STRING", False), &count)))
        XFetchName(dpy, (Window)window, &title);
    int length = copy_text(title, buffer, size);
    if (title)
        XFree(title);
    return length;
}

int EnumWindows(EnumWindowsProc callback, intptr_t parameter)
{
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    if (!display())
        return 0;
    XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &count);
    /* X lists the children bottom to top; Windows enumerates from the top. */
    while (count > 0 && callback((void *)children[count - 1], parameter))
        count--;
    if (children)
        XFree(children);
    return 1;
}

void *GetShellWindow(void)
{
    return NULL;
}

int IsWindowVisible(void *window)
{
    XWindowAttributes result;
    return attributes(window, &result) && result.map_state == IsViewable;
}

void *GetWindow(void *window, unsigned int command)
{
    const unsigned int owner_command = 4; /* GW_OWNER */
    Window owner = 0;
    if (command == owner_command && IsWindow(window))
        XGetTransientForHint(dpy, (Window)window, &owner);
    return (void *)owner;
}

int GetWindowTextLength(void *window)
{
    return copy_title(window, NULL, 0);
}

int GetWindowText(void *window, uint16_t *buffer, int size)
{
    return copy_title(window, buffer, size);
}

int GetClassName(void *window, uint16_t *buffer, int size)
{
    XClassHint hint = { NULL, NULL };
    if (!IsWindow(window) || !XGetClassHint(dpy, (Window)window, &hint))
        return 0;
    int length = copy_text(hint.res_class, buffer, size);
    XFree(hint.res_name);
    XFree(hint.res_class);
    return length;
}

/* X has no threads of its own to name: the process id stands for the thread too. */
uint32_t GetWindowThreadProcessId(void *window, uint32_t *process_id)
{
    unsigned long count = 0;
    unsigned char *data = IsWindow(window) ? property(window, "_NET_WM_PID", XA_CARDINAL, &count) : NULL;
    uint32_t id = data ? (uint32_t) * (unsigned long *)data : 0;
    if (data)
        XFree(data);
    if (process_id)
        *process_id = id;
    return id;
}

int GetWindowPlacement(void *window, Placement *placement)
{
    XWindowAttributes result;
    if (!attributes(window, &result))
        return 0;
    placement->flags = 0;
    placement->show_cmd = result.map_state == IsViewable ? 1 : 0; /* SW_SHOWNORMAL, SW_HIDE */
    placement->min_x = placement->min_y = placement->max_x = placement->max_y = -1;
    placement->left = result.x;
    placement->top = result.y;
    placement->right = result.x + result.width;
    placement->bottom = result.y + result.height;
    return 1;
}

int SetWindowPlacement(void *window, const Placement *placement)
{
    if (!IsWindow(window))
        return 0;
    XMoveResizeWindow(dpy, (Window)window, placement->left, placement->top,
        placement->right - placement->left, placement->bottom - placement->top);
    if (placement->show_cmd)
        XMapWindow(dpy, (Window)window);
    else
        XUnmapWindow(dpy, (Window)window);
    XSync(dpy, False);
    return 1;
}

/* The monitor is a device these machines lack: registering succeeds, and no notification comes. */
void *RegisterPowerSettingNotification(void *recipient, const void *power_setting, uint32_t flags)
{
    return recipient;
}

int UnregisterPowerSettingNotification(void *registration)
{
    return 1;
}
