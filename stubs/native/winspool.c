/* STAND-IN for the Windows print spooler (winspool.drv, a host): libwinspool.drv.so answers the calls
 * SpoolQueue makes from CUPS (libcups): OpenPrinterW, ClosePrinter, EnumJobsW (level 1) and GetPrinterW
 * (level 2). A CUPS queue is the printer; its port is the host of a socket:// device URI, the URI
 * itself otherwise. On failure errno holds the Win32 error (SetLastError reads it), on success 0. */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <uchar.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_PRINTER_NAME 1801

#define JOB_STATUS_PAUSED 0x1
#define JOB_STATUS_ERROR 0x2
#define JOB_STATUS_PRINTING 0x10
#define PRINTER_STATUS_PAUSED 0x1
#define PRINTER_STATUS_ERROR 0x2
#define PRINTER_STATUS_PAPER_JAM 0x8
#define PRINTER_STATUS_PAPER_OUT 0x10
#define PRINTER_STATUS_OFFLINE 0x80
#define PRINTER_STATUS_DOOR_OPEN 0x400000
#define PRINTER_ATTRIBUTE_WORK_OFFLINE 0x400

typedef struct { uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; } SYSTEMTIME;
typedef struct {
    uint32_t JobId;
    char16_t *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    uint32_t Status, Priority, Position, TotalPages, PagesPrinted;
    SYSTEMTIME Submitted;
} JOB_INFO_1;
typedef struct {
    char16_t *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    char16_t *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

typedef struct { char name[256]; } printer;

static int fail(int code) { errno = code; return 0; }
static int ok(void) { errno = 0; return 1; }

static size_t wide_size(const char *s) { return s ? (strlen(s) + 1) * sizeof(char16_t) : 0; }

/* Copies s (ASCII / UTF-8 bytes widened one by one) to *at, moving *at past it. */
static char16_t *put(char **at, const char *s)
{
    if (!s) return NULL;
    char16_t *w = (char16_t *)*at;
    size_t i = 0;
    for (; s[i]; i++) w[i] = (unsigned char)s[i];
    w[i] = 0;
    *at += (i + 1) * sizeof(char16_t);
    return w;
}

int OpenPrinterW(const char16_t *name, void **handle, void *defaults)
{
    printer *p = calloc(1, sizeof *p);
    for (size_t i = 0; name && name[i] && i + 1 < sizeof p->name; i++) p->name[i] = (char)name[i];
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, p->name, NULL);
    if (!name || !dest) { free(p); *handle = NULL; return fail(ERROR_INVALID_PRINTER_NAME); }
    cupsFreeDests(1, dest);
    *handle = p;
    return ok();
}

int ClosePrinter(void *handle)
{
    if (!handle) return fail(ERROR_INVALID_HANDLE);
    free(handle);
    return ok();
}

int EnumJobsW(void *handle, uint32_t firstJob, uint32_t noJobs, uint32_t level, void *buf, uint32_t cbBuf,
              uint32_t *needed, uint32_t *returned)
{
    printer *p = handle;
    *needed = *returned = 0;
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (level != 1) return fail(ERROR_INVALID_LEVEL);
    cups_job_t *jobs;
    int n = cupsGetJobs2(CUPS_HTTP_DEFAULT, &jobs, p->name, 0, CUPS_WHICHJOBS_ACTIVE);
    if (n < 0) n = 0;
    int from = firstJob < (uint32_t)n ? (int)firstJob : n;
    int count = n - from < (int)noJobs ? n - from : (int)noJobs;
    size_t size = count * sizeof(JOB_INFO_1);
    for (int i = from; i < from + count; i++)
        size += wide_size(p->name) + wide_size(jobs[i].user) + wide_size(jobs[i].title) + wide_size("RAW");
    *needed = (uint32_t)size;
    if (count == 0) { cupsFreeJobs(n, jobs); return ok(); }
    if (cbBuf < size || !buf) { cupsFreeJobs(n, jobs); return fail(ERROR_INSUFFICIENT_BUFFER); }

    JOB_INFO_1 *info = buf;
    char *strings = (char *)buf + count * sizeof(JOB_INFO_1);
    for (int i = 0; i < count; i++) {
        cups_job_t *j = &jobs[from + i];
        JOB_INFO_1 *out = &info[i];
        memset(out, 0, sizeof *out);
        out->JobId = j->id;
        out->pPrinterName = put(&strings, p->name);
        out->pUserName = put(&strings, j->user);
        out->pDocument = put(&strings, j->title);
        out->pDatatype = put(&strings, "RAW");
        out->Status = j->state == IPP_JSTATE_HELD ? JOB_STATUS_PAUSED
                    : j->state == IPP_JSTATE_PROCESSING ? JOB_STATUS_PRINTING
                    : j->state == IPP_JSTATE_STOPPED ? JOB_STATUS_ERROR : 0;
        out->Priority = j->priority;
        out->Position = from + i + 1;
        /* A raw queue knows no page count: TotalPages and PagesPrinted stay 0. */
        struct tm t;
        gmtime_r(&j->creation_time, &t);
        out->Submitted = (SYSTEMTIME){ t.tm_year + 1900, t.tm_mon + 1, t.tm_wday, t.tm_mday, t.tm_hour, t.tm_min, t.tm_sec, 0 };
    }
    *returned = count;
    cupsFreeJobs(n, jobs);
    return ok();
}

/* Printer status flags from the CUPS printer state and its state reasons. */
static uint32_t status_of(const char *state, const char *reasons)
{
    uint32_t s = state && atoi(state) == IPP_PSTATE_STOPPED ? PRINTER_STATUS_PAUSED : 0;
    char copy[1024];
    snprintf(copy, sizeof copy, "%s", reasons ? reasons : "");
    for (char *save, *r = strtok_r(copy, ",", &save); r; r = strtok_r(NULL, ",", &save)) {
        if (!strcmp(r, "paused")) s |= PRINTER_STATUS_PAUSED;
        else if (!strncmp(r, "offline", 7)) s |= PRINTER_STATUS_OFFLINE;
        else if (!strncmp(r, "media-empty", 11) || !strncmp(r, "media-needed", 12)) s |= PRINTER_STATUS_PAPER_OUT;
        else if (!strncmp(r, "media-jam", 9)) s |= PRINTER_STATUS_PAPER_JAM;
        else if (!strncmp(r, "door-open", 9)) s |= PRINTER_STATUS_DOOR_OPEN;
        size_t len = strlen(r);
        if (len > 6 && !strcmp(r + len - 6, "-error")) s |= PRINTER_STATUS_ERROR;
    }
    return s;
}

int GetPrinterW(void *handle, uint32_t level, void *buf, uint32_t cbBuf, uint32_t *needed)
{
    printer *p = handle;
    *needed = 0;
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (level != 2) return fail(ERROR_INVALID_LEVEL);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, p->name, NULL);
    if (!dest) return fail(ERROR_INVALID_PRINTER_NAME);
#define opt(n) cupsGetOption(n, dest->num_options, dest->options)

    char port[512], host[256], scheme[32], user[64], resource[256];
    int portno;
    const char *uri = opt("device-uri");
    snprintf(port, sizeof port, "%s", uri ? uri : "");
    if (uri && httpSeparateURI(HTTP_URI_CODING_ALL, uri, scheme, sizeof scheme, user, sizeof user, host, sizeof host,
                               &portno, resource, sizeof resource) >= HTTP_URI_STATUS_OK && !strcmp(scheme, "socket"))
        snprintf(port, sizeof port, "%s", host);

    const char *driver = opt("printer-make-and-model"), *comment = opt("printer-info"), *location = opt("printer-location");
    size_t size = sizeof(PRINTER_INFO_2) + wide_size(p->name) + wide_size(port) + wide_size(driver)
                + wide_size(comment) + wide_size(location);
    *needed = (uint32_t)size;
    if (cbBuf < size || !buf) { cupsFreeDests(1, dest); return fail(ERROR_INSUFFICIENT_BUFFER); }

    PRINTER_INFO_2 *info = buf;
    char *strings = (char *)buf + sizeof *info;
    memset(info, 0, sizeof *info);
    info->pPrinterName = put(&strings, p->name);
    info->pPortName = put(&strings, port);
    info->pDriverName = put(&strings, driver);
    info->pComment = put(&strings, comment);
    info->pLocation = put(&strings, location);
    info->Status = status_of(opt("printer-state"), opt("printer-state-reasons"));
    const char *accepting = opt("printer-is-accepting-jobs");
    if (accepting && strcmp(accepting, "true")) info->Attributes |= PRINTER_ATTRIBUTE_WORK_OFFLINE;
    cups_job_t *jobs;
    int n = cupsGetJobs2(CUPS_HTTP_DEFAULT, &jobs, p->name, 0, CUPS_WHICHJOBS_ACTIVE);
    info->cJobs = n > 0 ? n : 0;
    if (n > 0) cupsFreeJobs(n, jobs);
    cupsFreeDests(1, dest);
    return ok();
}
