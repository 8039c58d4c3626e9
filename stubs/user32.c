/*
 * Stand-in for the Windows shell's user32.dll, for Mono only: the build compiles it into
 * libuser32.dll.so beside NetWidget.exe, where Mono looks first. It answers as a desktop without
 * a taskbar: FindWindow and FindWindowEx find nothing and no handle is a window, so TaskbarStrip
 * never attaches and Detach has nothing to give back.
 */
void *FindWindow(const char *cls, const char *title) { return 0; }
void *FindWindowEx(void *parent, void *after, const char *cls, const char *title) { return 0; }
int IsWindow(void *h) { return 0; }
