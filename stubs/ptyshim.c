/* Stand-in for a USB serial adapter's modem lines. Mono's SerialPort reads and sets DTR/RTS
 * (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) when it opens a port; a pseudo-terminal has no modem
 * lines and answers ENOTTY, so Open fails. Preloaded with LD_PRELOAD, this answers only those
 * calls, as a line with DSR, CTS and CD up; every other ioctl goes to the C library unchanged.
 * Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real)(int, unsigned long, ...);
	va_list args;
	void *argument;
	int result;

	va_start(args, request);
	argument = va_arg(args, void *);
	va_end(args);
	if (!real)
		real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	result = real(fd, request, argument);
	if (result == -1 && (errno == ENOTTY || errno == EINVAL) &&
	    (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET)
			*(int *)argument = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
		return 0;
	}
	return result;
}
