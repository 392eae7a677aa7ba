/* STAND-IN for the Win32 calls MessagePump makes: kernel32's GetCurrentThreadId (libkernel32.so) and
 * user32's thread message queue (libuser32.so): GetMessageW, TranslateMessage, DispatchMessageW,
 * PostThreadMessageW. Each thread has its own queue of posted messages; GetMessageW waits on it and
 * returns 0 for WM_QUIT. There are no windows here, so dispatching does nothing. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>
#include <sys/syscall.h>

#define WM_QUIT 0x0012

typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; int32_t x, y; } MSG;
typedef struct posted { MSG msg; struct posted *next; } posted;
typedef struct queue { uint32_t tid; posted *head, *tail; struct queue *next; } queue;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;
static queue *queues;

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

static queue *queue_of(uint32_t tid) /* under lock */
{
    for (queue *q = queues; q; q = q->next) if (q->tid == tid) return q;
    queue *q = calloc(1, sizeof *q);
    q->tid = tid; q->next = queues; queues = q;
    return q;
}

int32_t PostThreadMessageW(uint32_t tid, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    posted *p = calloc(1, sizeof *p);
    p->msg.message = message; p->msg.wParam = wParam; p->msg.lParam = lParam;
    pthread_mutex_lock(&lock);
    queue *q = queue_of(tid);
    if (q->tail) q->tail->next = p; else q->head = p;
    q->tail = p;
    pthread_cond_broadcast(&arrived);
    pthread_mutex_unlock(&lock);
    return 1;
}

int32_t GetMessageW(MSG *msg, void *hwnd, uint32_t min, uint32_t max)
{
    pthread_mutex_lock(&lock);
    queue *q = queue_of(GetCurrentThreadId());
    while (!q->head) pthread_cond_wait(&arrived, &lock);
    posted *p = q->head;
    q->head = p->next;
    if (!q->head) q->tail = NULL;
    pthread_mutex_unlock(&lock);
    *msg = p->msg;
    free(p);
    return msg->message == WM_QUIT ? 0 : 1;
}

int32_t TranslateMessage(const MSG *msg) { return 0; }
intptr_t DispatchMessageW(const MSG *msg) { return 0; }
