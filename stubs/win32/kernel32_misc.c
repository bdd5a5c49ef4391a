/* Stand-in for the kernel32.dll timer and power calls that JalreNex imports through Win32 and the
   proxy calls: QueryPerformanceCounter / QueryPerformanceFrequency (a nanosecond counter from
   CLOCK_MONOTONIC), GetTickCount and SetThreadExecutionState (keeps the calling thread's state). */
#include "stub.h"
#include <time.h>

int QueryPerformanceFrequency(uint64_t *freq)
{
    *freq = 1000000000ull;
    return 1;
}

int QueryPerformanceCounter(uint64_t *count)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    *count = (uint64_t)ts.tv_sec * 1000000000ull + (uint64_t)ts.tv_nsec;
    return 1;
}

/* Milliseconds since the machine started, wrapping like the Windows call. */
uint32_t GetTickCount(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)((uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u);
}

#define ES_CONTINUOUS 0x80000000u

/* Per thread, as on Windows: a state with ES_CONTINUOUS stays until replaced; without it the
   flags apply once and the kept state is unchanged. Returns the previous kept state. */
static __thread uint32_t exec_state = ES_CONTINUOUS;

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t prev = exec_state;
    if (flags & ES_CONTINUOUS)
        exec_state = flags;
    return prev;
}
