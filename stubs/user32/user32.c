/* Stand-in for Windows' user32.dll on Linux: the one call the tracker makes, GetLastInputInfo.
   The X server's screen-saver extension gives the idle time; the tick of the last input is
   CLOCK_MONOTONIC milliseconds (what Environment.TickCount counts under Mono) less that time. */
#include <stdint.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { uint32_t size; uint32_t time; } LASTINPUTINFO;

int GetLastInputInfo(LASTINPUTINFO *info)
{
    static Display *display;
    XScreenSaverInfo saver;
    struct timespec now;
    if (!display && !(display = XOpenDisplay(NULL))) return 0;
    if (!XScreenSaverQueryInfo(display, DefaultRootWindow(display), &saver)) return 0;
    clock_gettime(CLOCK_MONOTONIC, &now);
    info->time = (uint32_t)((uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000 - saver.idle);
    return 1;
}
