/* Stand-in for the user32.dll and gdi32.dll entry points that the program calls, for running under
   Mono. Built by DotaChatTranslator.csproj as libuser32.so beside the exe; the exe's .config maps
   gdi32.dll to it too. The Windows compositor is the host of the overlay's face, so each function
   does nothing and reports success: the overlay is not drawn on screen (its Snapshot() is). */
typedef void *HANDLE;

int SetProcessDPIAware(void) { return 1; }
int SetWindowDisplayAffinity(HANDLE window, unsigned int affinity) { return 1; }
int RegisterHotKey(HANDLE window, int id, unsigned int modifiers, unsigned int key) { return 1; }
int UnregisterHotKey(HANDLE window, int id) { return 1; }
HANDLE GetDC(HANDLE window) { return (HANDLE)1; }
int ReleaseDC(HANDLE window, HANDLE dc) { return 1; }
int UpdateLayeredWindow(HANDLE window, HANDLE target, void *position, void *size, HANDLE source, void *origin, int key, void *blend, int flags) { return 1; }
HANDLE CreateCompatibleDC(HANDLE dc) { return (HANDLE)1; }
int DeleteDC(HANDLE dc) { return 1; }
HANDLE SelectObject(HANDLE dc, HANDLE value) { return (HANDLE)1; }
int DeleteObject(HANDLE value) { return 1; }
