/*
 * Stand-in for the modem-control lines (DTR, RTS, CD, ...) of a serial port, which a
 * pseudo-terminal lacks. Mono's SerialPort.Open sets DTR with TIOCMGET and TIOCMSET, and on the
 * modem stand-in's pseudo-terminal these fail with ENOTTY. Loaded with LD_PRELOAD, this makes
 * TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed where the device answers ENOTTY (TIOCMGET
 * then reports no lines set), and hands every other ioctl on unchanged.
 *   gcc -shared -fPIC -o modemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
