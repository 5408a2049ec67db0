/* Stand-in for the Windows DLL entry points (user32, gdi32, ole32, kernel32, Media Foundation)
 * that the program calls on its jobs' paths, for running under Mono on Linux. Mono reaches it
 * through the <dllmap> entries in TextSnap.exe.config; each entry maps one Windows function here.
 * Built by TextSnap.csproj on Linux: gcc -shared -fPIC -o libtextsnapwin32.so win32.c */
#include <stdint.h>

/* ---- user32: shortcuts ----
 * There is no global shortcut to register with here: a registration is accepted, so the program's
 * shortcuts can be set and changed, and it never fires. */
int RegisterHotKey(void *hwnd, int id, unsigned int mods, unsigned int vk)
{
    (void)hwnd; (void)id; (void)mods;
    return vk != 0;
}

int UnregisterHotKey(void *hwnd, int id)
{
    (void)hwnd; (void)id;
    return 1;
}
