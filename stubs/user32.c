/* Stand-in for the three user32.dll functions that the uninstall calls, which Mono lacks.
 * Works on X11, the display that Mono's Windows Forms draws on.
 * Build: gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c -lX11 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <iconv.h>
#include <stdint.h>
#include <string.h>

typedef int (*EnumProc)(intptr_t window, intptr_t data);

static Display *display(void) {
    static Display *opened;
    if (!opened) {
        opened = XOpenDisplay(NULL);
    }
    return opened;
}

/* Top-level windows are the children of the root window. */
int EnumWindows(EnumProc callback, intptr_t data) {
    Display *x = display();
    Window root, parent, *children;
    unsigned int count, i;
    if (!x || !XQueryTree(x, DefaultRootWindow(x), &root, &parent, &children, &count)) {
        return 0;
    }
    for (i = 0; i < count && callback((intptr_t)children[i], data); i++) {
    }
    if (children) {
        XFree(children);
    }
    return 1;
}

/* The import is CharSet.Unicode, so the name is copied as UTF-16, not as Linux's 4-byte wchar_t. */
int GetWindowText(intptr_t window, uint16_t *text, int length) {
    Display *x = display();
    XTextProperty property;
    char **list;
    int count, copied = 0;
    if (length < 1) {
        return 0;
    }
    if (x && XGetWMName(x, (Window)window, &property)) {
        if (Xutf8TextPropertyToTextList(x, &property, &list, &count) >= Success && count > 0) {
            iconv_t convert = iconv_open("UTF-16LE", "UTF-8");
            char *in = list[0], *out = (char *)text;
            size_t left = strlen(in), room = (size_t)(length - 1) * 2;
            iconv(convert, &in, &left, &out, &room);
            iconv_close(convert);
            copied = (int)((out - (char *)text) / 2);
            XFreeStringList(list);
        }
        XFree(property.value);
    }
    text[copied] = 0;
    return copied;
}

/* WM_CLOSE (16) becomes WM_DELETE_WINDOW through WM_PROTOCOLS, how X asks a window to close. */
int PostMessage(intptr_t window, int message, intptr_t wparam, intptr_t lparam) {
    Display *x = display();
    XEvent event;
    if (!x || message != 16) {
        return 0;
    }
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = (Window)window;
    event.xclient.message_type = XInternAtom(x, "WM_PROTOCOLS", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = XInternAtom(x, "WM_DELETE_WINDOW", False);
    event.xclient.data.l[1] = CurrentTime;
    if (!XSendEvent(x, (Window)window, False, NoEventMask, &event)) {
        return 0;
    }
    XFlush(x);
    return 1;
}
