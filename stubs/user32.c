/*
 * Stand-in for user32.dll on Linux, serving the one call of Remote.Sync that runs there:
 * GetClipboardSequenceNumber. Windows counts changes of the clipboard; here the number grows with
 * every change of the X CLIPBOARD selection on $DISPLAY, as XFixes reports it. Built into
 * libuser32.so beside the assembly, where Mono looks for "user32.dll".
 */
#include <X11/Xlib.h>
#include <X11/extensions/Xfixes.h>
#include <pthread.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int event_base;
static unsigned int sequence;

unsigned int GetClipboardSequenceNumber(void)
{
    pthread_mutex_lock(&lock);
    if (!display && (display = XOpenDisplay(NULL)) != NULL) {
        int error_base;
        if (XFixesQueryExtension(display, &event_base, &error_base))
            XFixesSelectSelectionInput(display, DefaultRootWindow(display),
                XInternAtom(display, "CLIPBOARD", False),
                XFixesSetSelectionOwnerNotifyMask | XFixesSelectionWindowDestroyNotifyMask |
                XFixesSelectionClientCloseNotifyMask);
    }
    if (display) {
        /* After the round trip every change the server has made so far waits in the queue. */
        XSync(display, False);
        while (XPending(display)) {
            XEvent event;
            XNextEvent(display, &event);
            if (event.type == event_base + XFixesSelectionNotify) sequence++;
        }
    }
    unsigned int result = sequence;
    pthread_mutex_unlock(&lock);
    return result;
}
