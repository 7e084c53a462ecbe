/* Stand-in for Windows' user32.dll under Mono, whose own mapping lacks these: only the two calls
   that the window's title bar makes to start a move. Each does nothing and answers success. Built
   into libuser32.so beside the exe off Windows. */
#include <stdint.h>

int ReleaseCapture(void)
{
    return 1;
}

intptr_t SendMessage(intptr_t window, int message, intptr_t wParam, intptr_t lParam)
{
    (void)window; (void)message; (void)wParam; (void)lParam;
    return 0;
}
