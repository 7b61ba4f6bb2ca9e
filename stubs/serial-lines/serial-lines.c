/*
 * Stand-in for a serial port's modem lines, loaded with LD_PRELOAD. Mono's SerialPort.Open sets
 * the modem lines with ioctls that a pseudo-terminal refuses (ENOTTY); this answers TIOCMGET,
 * TIOCMSET, TIOCMBIS and TIOCMBIC on such a descriptor with success, so the program's serial
 * path runs against stubs/device over a pty:
 *     LD_PRELOAD=src/bin/Release/net48/libserial-lines.so mono src/bin/Release/net48/GALMERIX.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...) = NULL;
	va_list	args;
	void	*arg;
	int	result;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);
	if (real_ioctl == NULL)
		real_ioctl = dlsym(RTLD_NEXT, "ioctl");
	result = real_ioctl(fd, request, arg);
	if (result == -1 && errno == ENOTTY
	    && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		/* a pty has no modem lines: report carrier, DSR and CTS up */
		if (request == TIOCMGET && arg != NULL)
			*(int *) arg = TIOCM_CAR | TIOCM_DSR | TIOCM_CTS;
		result = 0;
	}
	return result;
}
