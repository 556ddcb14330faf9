/* Stand-in for a UART's modem lines: LD_PRELOAD library that answers TIOCMGET/TIOCMSET/
   TIOCMBIS/TIOCMBIC on a pseudo-terminal (which refuses them); all other calls go to libc. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

#define MAXFD 1024
static int lines[MAXFD];   /* modem-line bits per fd */
static unsigned char known[MAXFD];

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    if ((req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC)
        && fd >= 0 && fd < MAXFD && arg) {
        int r = real(fd, req, arg);
        if (r == 0) return 0;               /* a real UART answered */
        struct termios t;
        if (tcgetattr(fd, &t) != 0) return r; /* not a terminal: keep the real error */
        int *v = (int *)arg;
        /* a fresh line looks like a cable with the other side ready */
        if (!known[fd]) { lines[fd] = TIOCM_CTS | TIOCM_DSR | TIOCM_CD; known[fd] = 1; }
        if (req == TIOCMGET) *v = lines[fd];
        else if (req == TIOCMSET) lines[fd] = *v | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        else if (req == TIOCMBIS) lines[fd] |= *v;
        else lines[fd] &= ~*v | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    }
    return real(fd, req, arg);
}
