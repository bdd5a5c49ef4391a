/* Stand-in for what the Wi-Fi to BLE proxy (002_TeldaLio) needs under Mono: the modem lines of
   the BLE USB dongle's serial port. Mono's SerialPort reads and sets DTR/RTS when it opens a
   port; a pseudo-terminal (the dongle stand-in) has no modem lines and refuses those ioctls, so
   this interposer (loaded with LD_PRELOAD) keeps them per descriptor for a terminal that refuses
   them. Every other ioctl goes to the C library. */
#define _GNU_SOURCE
#include "stub.h"
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FD 4096
static int modem_lines[MAX_FD];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real_ioctl(fd, request, arg);
    if (r != -1 || errno != ENOTTY || fd < 0 || fd >= MAX_FD || !arg)
        return r;
    if (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC)
        return r;
    if (!isatty(fd)) {
        errno = ENOTTY;
        return -1;
    }
    int *bits = (int *)arg;
    switch (request) {
    case TIOCMGET: *bits = modem_lines[fd]; break;
    case TIOCMSET: modem_lines[fd] = *bits; break;
    case TIOCMBIS: modem_lines[fd] |= *bits; break;
    default: modem_lines[fd] &= ~*bits; break;
    }
    return 0;
}
