/*
 * STAND-IN for the modem lines (RTS, DTR and the rest) of a USB serial adapter. Preloaded with
 * LD_PRELOAD into a program that opens a serial port, it lets TIOCMGET, TIOCMSET, TIOCMBIS and
 * TIOCMBIC succeed on a terminal that refuses them, such as the pseudo-terminal socat makes in
 * place of an adapter, keeping the lines that were set; every other call goes on unchanged.
 *
 * Build: gcc -shared -fPIC -o libmodemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

/* The lines as last set; read back by TIOCMGET. */
static int modem_lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next_ioctl)(int, unsigned long, ...);
    va_list arguments;
    void *argument;
    int result;

    va_start(arguments, request);
    argument = va_arg(arguments, void *);
    va_end(arguments);

    if (next_ioctl == NULL)
        next_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = next_ioctl(fd, request, argument);

    if (result == -1 && (errno == ENOTTY || errno == EINVAL) && isatty(fd))
    {
        switch (request)
        {
        case TIOCMGET: *(int *)argument = modem_lines; return 0;
        case TIOCMSET: modem_lines = *(int *)argument; return 0;
        case TIOCMBIS: modem_lines |= *(int *)argument; return 0;
        case TIOCMBIC: modem_lines &= ~*(int *)argument; return 0;
        }
    }

    return result;
}
