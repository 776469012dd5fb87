/* Stand-in for the two kernel32.dll functions Native imports, which Mono on Linux lacks;
   App.config maps kernel32.dll here. */
#include <stdint.h>
#include <time.h>

uint64_t GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint64_t)now.tv_sec * 1000 + (uint64_t)now.tv_nsec / 1000000;
}

/* Mono already searches the executable's folder, so there is nothing to change. */
int SetDllDirectoryW(const void *path)
{
    (void)path;
    return 1;
}
