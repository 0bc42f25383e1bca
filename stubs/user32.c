/* Stand-in for Windows' user32.dll and dwmapi.dll, for running ElvoVan under Mono on Linux.
   Mono loads it as libuser32.so / libdwmapi.so from the program's folder. It exports only the
   functions WindowChrome.cs calls. There is no Windows window manager here, so none of them
   moves a window or changes its frame: they answer as Windows does when nothing needs doing. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(intptr_t window, int message, intptr_t wParam, intptr_t lParam) { return 0; }
int PostMessage(intptr_t window, int message, intptr_t wParam, intptr_t lParam) { return 1; }
/* WM_NCACTIVATE is the only message passed on: TRUE lets the activation change go ahead. */
intptr_t DefWindowProc(intptr_t window, int message, intptr_t wParam, intptr_t lParam) { return 1; }
int DwmSetWindowAttribute(intptr_t window, int attribute, const int *value, int size) { return 0; }
