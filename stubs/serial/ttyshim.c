/* Stand-in for a serial adapter's driver: LD_PRELOAD this into a Mono process that opens a pty
 * (made by socat) as a COM port. Where the real ioctl fails with ENOTTY, it answers the modem-line
 * requests (TIOCMGET: DSR, CTS, CD up; TIOCMSET/TIOCMBIS/TIOCMBIC accepted) and the custom-divisor
 * requests (TIOCGSERIAL: a zeroed serial_struct; TIOCSSERIAL accepted). Everything else is the real ioctl.
 * Build: gcc -shared -fPIC -o ttyshim.so ttyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <linux/serial.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int rc = real_ioctl(fd, request, arg);
    if (rc != -1 || errno != ENOTTY)
        return rc;
    switch (request)
    {
    case TIOCMGET:
        *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
        return 0;
    case TIOCMSET:
    case TIOCMBIS:
    case TIOCMBIC:
    case TIOCSSERIAL:
        return 0;
    case TIOCGSERIAL:
        memset(arg, 0, sizeof(struct serial_struct));
        return 0;
    }
    errno = ENOTTY;
    return -1;
}
