/* STAND-IN for the TechnoCaller 3.5 caller-ID device and its DLL (libTechnoCaller.so). The device's
 * events come as lines from the file or FIFO named by TELVIZO_TECHNO_EVENTS:
 *   <type> <device> <line> [value]
 * with the DLL's event types: 1 answer, 2 caller id (value: the number), 3 hook on (value: reason),
 * 4 hook off, 5 dialled digit (value), 6 ring (value: count), 7 line disconnected, 8 missed call
 * (value: count), 9 device connected (<line> <value> are model and version), 10 device disconnected,
 * 20 line connected. GetNewAnswer hands out one event per call (0 when none is waiting); the Get*
 * call for its type then reads that event's fields. */
#include <stdint.h>
#include "events.h"

static event_source src = { "TELVIZO_TECHNO_EVENTS", -1 };
static short ev_device, ev_line, ev_value;
static char ev_text[300];

short GetNewAnswer(unsigned char *data)
{
    char line[512];
    int type = 0, device = 0, ln = 0, value = 0;
    ev_text[0] = 0;
    while (next_event(&src, line, sizeof line)) {
        int used = 0;
        if (sscanf(line, "%d %d %d %n", &type, &device, &ln, &used) < 2) continue;
        sscanf(line + used, "%d", &value);
        sscanf(line + used, "%299s", ev_text);
        ev_device = device; ev_line = ln; ev_value = value;
        if (data) snprintf((char *)data, 300, "%s", line);
        return (short)type;
    }
    return 0;
}

void GetAnswer(short *device, short *line) { *device = ev_device; *line = ev_line; }
void GetHockOff(short *device, short *line) { *device = ev_device; *line = ev_line; }
void GetLineDisconnect(short *device, short *line) { *device = ev_device; *line = ev_line; }
void GetHockOn(short *device, short *line, short *reason) { *device = ev_device; *line = ev_line; *reason = ev_value; }
void GetDialNumber2(short *device, short *line, short *number) { *device = ev_device; *line = ev_line; *number = ev_value; }
void GetRing(short *device, short *line, short *count) { *device = ev_device; *line = ev_line; *count = ev_value; }
void GetMissedCall(short *device, short *line, short *count) { *device = ev_device; *line = ev_line; *count = ev_value; }
void GetDeviceConnect(short *device, short *model, short *version) { *device = ev_device; *model = ev_line; *version = ev_value; }
void GetDeviceDisConnect(short *device) { *device = ev_device; }

void GetCallerID(short *device, short *line, unsigned char *callerId)
{
    *device = ev_device; *line = ev_line;
    snprintf((char *)callerId, 300, "%s", ev_text);
}
