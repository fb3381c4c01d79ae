/* Stand-in for a serial port's modem lines, for tests and the example only.
 * A pseudo-terminal has no RTS or DTR, and System.IO.Ports' SerialPort.Open()
 * fails on one when getting and setting them answers ENOTTY. Loaded with
 * LD_PRELOAD, this makes just those four ioctls succeed there (TIOCMGET then
 * reports no lines set) and passes every other ioctl through unchanged.
 * A real device's port doesn't need it. */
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
