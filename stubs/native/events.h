/* Shared by the device stand-ins: follows a file or FIFO of event lines, as `tail -f` does. */
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { const char *env; int fd; char buf[4096]; size_t len; } event_source;

/* The next whole line (without its newline) into out, or 0 when none has arrived yet. */
static int next_event(event_source *src, char *out, size_t size)
{
    if (src->fd < 0) {
        const char *path = getenv(src->env);
        if (!path || (src->fd = open(path, O_RDONLY | O_NONBLOCK)) < 0) return 0;
    }
    for (;;) {
        char *nl = memchr(src->buf, '\n', src->len);
        if (nl) {
            size_t n = nl - src->buf;
            snprintf(out, size, "%.*s", (int)n, src->buf);
            memmove(src->buf, nl + 1, src->len - n - 1);
            src->len -= n + 1;
            return 1;
        }
        if (src->len == sizeof src->buf) src->len = 0; /* an overlong line is dropped */
        ssize_t got = read(src->fd, src->buf + src->len, sizeof src->buf - src->len);
        if (got <= 0) return 0;
        src->len += got;
    }
}
