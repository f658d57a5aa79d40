/* Preload for the UART stand-in: Mono's SerialPort.Open sets RTS and DTR, which a
 * pseudo-terminal refuses ("Inappropriate ioctl for device"). Loaded with LD_PRELOAD, this lets
 * TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed on a pseudo-terminal; every other call goes
 * on to the C library. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!next) next = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = next(fd, request, arg);
    if (result != 0 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
        && ttyname(fd) != NULL && strncmp(ttyname(fd), "/dev/pts/", 9) == 0) {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return result;
}
