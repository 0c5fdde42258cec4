/* Why this exists: Mono's SerialPort.Open() on a pseudo-terminal fails with "Inappropriate ioctl for
 * device". Mono's native helper accepts a failing modem-line ioctl as "a pseudo-tty" only when errno is
 * EINVAL, and Linux says ENOTTY. Loaded with LD_PRELOAD by run.sh, this turns exactly that ENOTTY into
 * success (TIOCMGET reports no lines set), so the tests can play a scanner on a pty. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
