/* Stands in for the modem-control lines of the programmer box's USB-CDC port: Linux ptys refuse
   TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which Mono's SerialPort uses for DtrEnable/RtsEnable.
   Loaded with LD_PRELOAD, this answers them on a terminal from a kept bit mask. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <termios.h>
#include <unistd.h>
#include <sys/ioctl.h>

static int bits = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long req, ...) {
    static int (*real)(int, unsigned long, ...);
    va_list ap; va_start(ap, req); void *arg = va_arg(ap, void *); va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, req, arg);
    if (r == 0 || !isatty(fd) || (req != TIOCMGET && req != TIOCMSET && req != TIOCMBIS && req != TIOCMBIC)) return r;
    if (req == TIOCMGET) *(int *)arg = bits;
    else if (req == TIOCMSET) bits = *(int *)arg;
    else if (req == TIOCMBIS) bits |= *(int *)arg;
    else bits &= ~*(int *)arg;
    return 0;
}
