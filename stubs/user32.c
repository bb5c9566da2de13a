/* Stand-in for the Windows window manager (user32.dll) that TimerForm calls.
 * Mono loads it as libuser32.so from beside MivoNor.Client.exe. There are no global hot keys
 * here, so RegisterHotKey refuses; the other calls succeed and report no foreground window. */
#include <stdint.h>

int RegisterHotKey(void *hwnd, int id, unsigned int modifiers, unsigned int vk) { return 0; }
int UnregisterHotKey(void *hwnd, int id) { return 1; }
int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned int flags) { return 1; }
void *GetForegroundWindow(void) { return 0; }
unsigned int GetWindowThreadProcessId(void *hwnd, unsigned int *process_id)
{
    if (process_id) *process_id = 0;
    return 0;
}
