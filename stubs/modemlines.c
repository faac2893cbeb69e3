/*
 * Stand-in for a USB serial adapter's modem-control lines, for the tests only.
 *
 * The bar test opens its port with DTR and RTS on. A pseudo-terminal has no modem-control lines,
 * so on one those calls fail with ENOTTY and SerialPort.Open throws. Loaded with LD_PRELOAD, this
 * ioctl answers TIOCMGET (no line set), TIOCMSET, TIOCMBIS and TIOCMBIC with success where the
 * real call fails with ENOTTY, and passes every other call through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY)
    {
        switch (request)
        {
        case TIOCMGET:
            *(int *)arg = 0;
            return 0;
        case TIOCMSET:
        case TIOCMBIS:
        case TIOCMBIC:
            return 0;
        }
    }
    return result;
}
