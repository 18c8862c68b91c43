/* Stand-in for kernel32.dll's performance counter, for Mono on Linux: only the two calls that
 * PerfTimer.MeasureElapsed makes. The counter is CLOCK_MONOTONIC in nanoseconds, so the
 * frequency is 10^9 counts a second. Built into libkernel32.so by ImageProcessing.csproj;
 * ImageProcessing.dll.config maps kernel32.dll to it everywhere but on Windows. */
#include <time.h>

short QueryPerformanceCounter(long long *value)
{
    struct timespec t;
    if (clock_gettime(CLOCK_MONOTONIC, &t) != 0)
        return 0;
    *value = (long long)t.tv_sec * 1000000000LL + t.tv_nsec;
    return 1;
}

short QueryPerformanceFrequency(long long *value)
{
    *value = 1000000000LL;
    return 1;
}
