/* Stand-in for Windows' KERNEL32.dll, WS2_32.dll and MSVCR100.dll on Linux. */
#include <stdlib.h>
#include <unistd.h>

void Sleep(unsigned ms) { usleep(ms * 1000u); }
int WSAStartup(unsigned short version, void *data) { return 0; }
int WSACleanup(void) { return 0; }
int _access(const char *path, int mode) { return access(path, mode); }
void operator_delete(void *p) __asm__("\"??3AIAXPEAXAJ\"");
void operator_delete(void *p) { free(p); }
