/* STAND-IN for the POS device's caller-ID unit and its DLL, POS_CIDR.dll (libPOS_CIDR.so). The
 * device's line messages come as lines from the file or FIFO named by TELVIZO_CIDR_EVENTS:
 *   <line> <message>        e.g. "1 RING", "1 CID=09121234567", "1 OFFHOOK", "1 ONHOOK", "1 CIDEND"
 *   0 LINES=<n>             the device now has n phone lines
 * (the words PosCallerIdStateMachine reads). CIDR_RegisterEvent calls the callback from the
 * stand-in's own threads with each message. It starts with TELVIZO_CIDR_LINES lines (default 2).
 * CIDR_SaveLine records a line into the named file until it is called with an empty name;
 * CIDR_PlayLine plays a line back (line 0 stops), which here is only reported on stderr. */
#include <pthread.h>
#include <stdint.h>
#include <time.h>
#include <uchar.h>
#include "events.h"

#define MAX_LINES 16
typedef void (*cidr_callback)(int line, const char16_t *msg);

static event_source src = { "TELVIZO_CIDR_EVENTS", -1 };
static int lines = -1;
static cidr_callback callback;
static FILE *recording[MAX_LINES + 1];
static time_t recording_since[MAX_LINES + 1];
static char16_t info[128];

static void widen(char16_t *to, const char *from, size_t size)
{
    size_t i = 0;
    for (; from[i] && i + 1 < size; i++) to[i] = (unsigned char)from[i];
    to[i] = 0;
}

static void narrow(char *to, const char16_t *from, size_t size)
{
    size_t i = 0;
    for (; from && from[i] && i + 1 < size; i++) to[i] = from[i] < 128 ? (char)from[i] : '_';
    to[i] = 0;
}

static int line_count(void)
{
    if (lines < 0) lines = getenv("TELVIZO_CIDR_LINES") ? atoi(getenv("TELVIZO_CIDR_LINES")) : 2;
    return lines;
}

const char16_t *CIDR_Info(void)
{
    char text[128];
    snprintf(text, sizeof text, "POS_CIDR stand-in\r\nVersion 1.0\r\nLines: %d\r\nReady\r\n", line_count());
    widen(info, text, 128);
    return info;
}

typedef struct { int line; char16_t msg[256]; } event;

static void *deliver(void *arg)
{
    event *ev = arg;
    if (callback) callback(ev->line, ev->msg);
    return NULL;
}

/* Each message is delivered on a thread of its own that ends after the callback, so no thread of
 * this stand-in stays inside the host's runtime (a host waits for such threads when it exits). */
static void *watch(void *arg)
{
    char line[512];
    for (;;) {
        while (next_event(&src, line, sizeof line)) {
            event ev = { 0 };
            int used = 0;
            if (sscanf(line, "%d %n", &ev.line, &used) < 1) continue;
            if (ev.line == 0) sscanf(line + used, "LINES=%d", &lines);
            widen(ev.msg, line + used, 256);
            pthread_t t;
            if (pthread_create(&t, NULL, deliver, &ev) == 0) pthread_join(t, NULL);
        }
        usleep(50 * 1000);
    }
    return NULL;
}

int CIDR_RegisterEvent(cidr_callback cb, int mask)
{
    static pthread_t thread;
    int first = callback == NULL;
    callback = cb;
    line_count();
    if (first) pthread_create(&thread, NULL, watch, NULL);
    return 1;
}

int CIDR_SaveLine(int line, const char16_t *fileName, const char16_t *param)
{
    char path[1024];
    if (line < 1 || line > MAX_LINES) return 0;
    narrow(path, fileName, sizeof path);
    if (recording[line]) {
        fprintf(recording[line], "recorded %ld seconds\n", (long)(time(NULL) - recording_since[line]));
        fclose(recording[line]);
        recording[line] = NULL;
    }
    if (!path[0]) return 1;
    if (!(recording[line] = fopen(path, "w"))) return 0;
    recording_since[line] = time(NULL);
    fprintf(recording[line], "POS_CIDR stand-in recording of line %d\n", line);
    fflush(recording[line]);
    return 1;
}

int CIDR_PlayLine(int line)
{
    if (line == 0) { fprintf(stderr, "POS_CIDR: playback stopped\n"); return 1; }
    if (line < 1 || line > line_count()) return 0;
    fprintf(stderr, "POS_CIDR: playing line %d\n", line);
    return 1;
}
