/* STAND-IN for the LAN between a till and an AP card reader: there the reader is another host, so
 * the till's reply listener, bound to the reader's port number on every local address, never meets
 * the reader's own listener. Here the reader stand-in runs on this machine and gives that port up
 * only as it accepts the request. Preloaded (LD_PRELOAD), a bind() refused with EADDRINUSE is tried
 * again every millisecond for up to two seconds, so the till's listener follows the reader's
 * instead of failing; every other bind goes through untouched. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <sys/socket.h>
#include <time.h>

int bind(int fd, const struct sockaddr *addr, socklen_t len)
{
    static int (*real_bind)(int, const struct sockaddr *, socklen_t);
    if (!real_bind) real_bind = (int (*)(int, const struct sockaddr *, socklen_t))dlsym(RTLD_NEXT, "bind");

    struct timespec pause = { 0, 1000000 };
    int rc;
    for (int tries = 0; (rc = real_bind(fd, addr, len)) == -1 && errno == EADDRINUSE && tries < 2000; tries++)
        nanosleep(&pause, NULL);
    return rc;
}
