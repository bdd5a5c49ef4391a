/* Stand-in for the hid.dll calls (HidD_GetHidGuid, HidD_GetAttributes, HidD_FlushQueue) and the
   kernel32 overlapped-I/O calls (CreateEvent, WaitForSingleObject, GetOverlappedResult, CancelIo)
   that the project's HID class makes, plus the HID device behind comm.c's hooks (stub.h): the
   HID interface list, CreateFile of its path, ReadFile/WriteFile of reports and CloseHandle.
   One HID device comes from the settings (stub.h):
     hid=VID,PID,host:port      e.g. hid=0x04D8,0x000C,127.0.0.1:5012
   Opening it connects to host:port. Every report travels there and back as 65 bytes (report id
   in byte 0). Input reports are queued as a HID driver queues them (the oldest is dropped when
   the queue is full); a read with an OVERLAPPED finishes at once when one is queued, else it
   returns FALSE with ERROR_IO_PENDING and signals its event when a report arrives. */
#include "stub.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <pthread.h>
#include <time.h>
#include <unistd.h>
#include <sys/socket.h>

#define INVALID_HANDLE ((intptr_t)-1)
#define REPORT_LEN 65
#define QUEUE_LEN 256
#define MAX_DEVS 8
#define MAX_EVENTS 64
#define MAX_PENDING 8
#define DEV_BASE 0x8000         /* device handles: DEV_BASE + slot */
#define EVENT_BASE 0x8100       /* event handles: EVENT_BASE + slot */
#define HID_PATH "\\\\?\\hid#stub#0#{4d1e55b2-f16f-11cf-88cb-001111000030}"

#define ERROR_INVALID_HANDLE 6
#define ERROR_OPERATION_ABORTED 995
#define ERROR_IO_INCOMPLETE 996
#define ERROR_IO_PENDING 997
#define WAIT_TIMEOUT 0x102
#define STATUS_PENDING 0x103
#define STATUS_CANCELLED 0xC0000120u

/* GUID_DEVINTERFACE_HID {4D1E55B2-F16F-11CF-88CB-001111000030}, in-memory layout */
static const uint8_t guid_hid[16] = { 0xB2, 0x55, 0x1E, 0x4D, 0x6F, 0xF1, 0xCF, 0x11,
                                      0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };

typedef struct { uintptr_t Internal, InternalHigh; uint32_t Offset, OffsetHigh; intptr_t hEvent; } OVERLAPPED;
typedef struct { int32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;

typedef struct { int used, manual, set; } event_t;

typedef struct { uint8_t *buf; uint32_t n; OVERLAPPED *ovl; pthread_t thread; } pending_t;

typedef struct {
    int used, fd, closing;
    uint16_t vid, pid;
    uint8_t queue[QUEUE_LEN][REPORT_LEN];
    int head, count;
    pending_t pending[MAX_PENDING];
    int npending;
    pthread_t reader;
} dev_t_;

static event_t events[MAX_EVENTS];
static dev_t_ devs[MAX_DEVS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;   /* any event set or read done */

static dev_t_ *dev_of(intptr_t h)
{
    intptr_t i = h - DEV_BASE;
    return (i >= 0 && i < MAX_DEVS && devs[i].used) ? &devs[i] : NULL;
}

static event_t *event_of(intptr_t h)
{
    intptr_t i = h - EVENT_BASE;
    return (i >= 0 && i < MAX_EVENTS && events[i].used) ? &events[i] : NULL;
}

/* Called with the lock held. */
static void set_event(intptr_t h)
{
    event_t *e = event_of(h);
    if (e) { e->set = 1; pthread_cond_broadcast(&changed); }
}

/* Ends an overlapped request (lock held): status and byte count in the OVERLAPPED, event set. */
static void finish(OVERLAPPED *ovl, uintptr_t status, uint32_t n)
{
    ovl->Internal = status;
    ovl->InternalHigh = n;
    set_event(ovl->hEvent);
    pthread_cond_broadcast(&changed);
}

/* The settings' device: VID, PID and host:port; 0 when there is none. */
static int hid_setting(uint16_t *vid, uint16_t *pid, char *hostport, size_t size)
{
    const char *v = stub_get("hid");
    char *end;
    if (!v) return 0;
    long a = strtol(v, &end, 0);
    if (*end != ',') return 0;
    long b = strtol(end + 1, &end, 0);
    if (*end != ',') return 0;
    if (vid) *vid = (uint16_t)a;
    if (pid) *pid = (uint16_t)b;
    if (hostport) snprintf(hostport, size, "%s", end + 1);
    return 1;
}

/* ---------------- hooks called by comm.c ---------------- */

int hid_interface_path(const void *guid, uint32_t index, char *path, size_t size)
{
    if (memcmp(guid, guid_hid, 16) != 0 || index != 0 || !hid_setting(NULL, NULL, NULL, 0)) return 0;
    snprintf(path, size, "%s", HID_PATH);
    return 1;
}

static int recv_all(int fd, uint8_t *buf, size_t n)
{
    size_t got = 0;
    while (got < n) {
        ssize_t k = recv(fd, buf + got, n - got, 0);
        if (k < 0 && errno == EINTR) continue;
        if (k <= 0) return 0;
        got += (size_t)k;
    }
    return 1;
}

/* Hands queued reports to the oldest pending reads (lock held). */
static void deliver(dev_t_ *d)
{
    while (d->count && d->npending) {
        pending_t *p = &d->pending[0];
        uint32_t n = p->n < REPORT_LEN ? p->n : REPORT_LEN;
        memcpy(p->buf, d->queue[d->head], n);
        d->head = (d->head + 1) % QUEUE_LEN;
        d->count--;
        finish(p->ovl, 0, n);
        memmove(d->pending, d->pending + 1, --d->npending * sizeof *p);
    }
}

static void *reader(void *arg)
{
    dev_t_ *d = arg;
    uint8_t r[REPORT_LEN];
    while (recv_all(d->fd, r, REPORT_LEN)) {
        pthread_mutex_lock(&lock);
        if (d->count == QUEUE_LEN) { d->head = (d->head + 1) % QUEUE_LEN; d->count--; }
        memcpy(d->queue[(d->head + d->count) % QUEUE_LEN], r, REPORT_LEN);
        d->count++;
        deliver(d);
        pthread_cond_broadcast(&changed);
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

intptr_t hid_open(const char *path)
{
    char hostport[256];
    uint16_t vid, pid;
    if (strcmp(path, HID_PATH) != 0 || !hid_setting(&vid, &pid, hostport, sizeof hostport)) { errno = 2; return INVALID_HANDLE; }
    int fd = stub_connect(hostport);
    if (fd < 0) { errno = 2; return INVALID_HANDLE; }      /* ERROR_FILE_NOT_FOUND */
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_DEVS; i++) {
        if (devs[i].used) continue;
        dev_t_ *d = &devs[i];
        memset(d, 0, sizeof *d);
        d->used = 1;
        d->fd = fd;
        d->vid = vid;
        d->pid = pid;
        pthread_create(&d->reader, NULL, reader, d);
        pthread_mutex_unlock(&lock);
        return DEV_BASE + i;
    }
    pthread_mutex_unlock(&lock);
    close(fd);
    errno = 4;                  /* ERROR_TOO_MANY_OPEN_FILES */
    return INVALID_HANDLE;
}

int hid_write(intptr_t h, const void *buf, uint32_t n, uint32_t *done, void *ovl)
{
    uint8_t r[REPORT_LEN] = { 0 };
    pthread_mutex_lock(&lock);
    dev_t_ *d = dev_of(h);
    int fd = d ? d->fd : -1;
    pthread_mutex_unlock(&lock);
    if (!d) { errno = ERROR_INVALID_HANDLE; return 0; }
    memcpy(r, buf, n < REPORT_LEN ? n : REPORT_LEN);
    int ok = send(fd, r, REPORT_LEN, MSG_NOSIGNAL) == REPORT_LEN;
    uint32_t count = ok ? (n < REPORT_LEN ? n : REPORT_LEN) : 0;
    if (done) *done = count;
    if (ovl) {
        pthread_mutex_lock(&lock);
        finish(ovl, 0, count);
        pthread_mutex_unlock(&lock);
    }
    if (!ok) errno = 31;        /* ERROR_GEN_FAILURE: the device is gone */
    return ok;
}

int hid_read(intptr_t h, void *buf, uint32_t n, uint32_t *got, void *ovl_)
{
    OVERLAPPED *ovl = ovl_;
    pthread_mutex_lock(&lock);
    dev_t_ *d = dev_of(h);
    if (!d) { pthread_mutex_unlock(&lock); errno = ERROR_INVALID_HANDLE; return 0; }
    if (ovl) {
        event_t *e = event_of(ovl->hEvent);
        if (e) e->set = 0;      /* ReadFile resets the request's event */
        if (d->npending == MAX_PENDING) { pthread_mutex_unlock(&lock); errno = 8; return 0; }
        pending_t *p = &d->pending[d->npending++];
        p->buf = buf; p->n = n; p->ovl = ovl; p->thread = pthread_self();
        ovl->Internal = STATUS_PENDING;
        ovl->InternalHigh = 0;
        deliver(d);
        int ready = ovl->Internal != STATUS_PENDING;
        if (ready && got) *got = (uint32_t)ovl->InternalHigh;
        pthread_mutex_unlock(&lock);
        if (!ready) errno = ERROR_IO_PENDING;
        return ready;
    }
    while (!d->count && d->used && !d->closing)
        pthread_cond_wait(&changed, &lock);
    uint32_t k = 0;
    if (d->count) {
        k = n < REPORT_LEN ? n : REPORT_LEN;
        memcpy(buf, d->queue[d->head], k);
        d->head = (d->head + 1) % QUEUE_LEN;
        d->count--;
    }
    if (got) *got = k;
    pthread_mutex_unlock(&lock);
    return k > 0;
}

int hid_close(intptr_t h)
{
    pthread_mutex_lock(&lock);
    event_t *e = event_of(h);
    if (e) { e->used = 0; pthread_mutex_unlock(&lock); return 1; }
    dev_t_ *d = dev_of(h);
    if (!d) { pthread_mutex_unlock(&lock); errno = ERROR_INVALID_HANDLE; return 0; }
    d->closing = 1;
    for (int i = 0; i < d->npending; i++)
        finish(d->pending[i].ovl, STATUS_CANCELLED, 0);
    d->npending = 0;
    shutdown(d->fd, SHUT_RDWR);
    pthread_mutex_unlock(&lock);
    pthread_join(d->reader, NULL);
    close(d->fd);
    pthread_mutex_lock(&lock);
    d->used = 0;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return 1;
}

/* ---------------- hid.dll ---------------- */

void HidD_GetHidGuid(uint8_t *guid)
{
    memcpy(guid, guid_hid, 16);
}

int HidD_GetAttributes(intptr_t h, HIDD_ATTRIBUTES *attr)
{
    pthread_mutex_lock(&lock);
    dev_t_ *d = dev_of(h);
    if (d) { attr->VendorID = d->vid; attr->ProductID = d->pid; attr->VersionNumber = 0x0100; }
    pthread_mutex_unlock(&lock);
    if (!d) errno = ERROR_INVALID_HANDLE;
    return d != NULL;
}

int HidD_FlushQueue(intptr_t h)
{
    pthread_mutex_lock(&lock);
    dev_t_ *d = dev_of(h);
    if (d) d->count = 0;
    pthread_mutex_unlock(&lock);
    if (!d) errno = ERROR_INVALID_HANDLE;
    return d != NULL;
}

/* ---------------- kernel32 events and overlapped results ---------------- */

intptr_t CreateEvent(void *attr, int manual, int initial, const char *name)
{
    (void)attr; (void)name;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_EVENTS; i++) {
        if (events[i].used) continue;
        events[i].used = 1;
        events[i].manual = manual;
        events[i].set = initial != 0;
        pthread_mutex_unlock(&lock);
        return EVENT_BASE + i;
    }
    pthread_mutex_unlock(&lock);
    errno = 8;                  /* ERROR_NOT_ENOUGH_MEMORY */
    return 0;
}

intptr_t CreateEventA(void *attr, int manual, int initial, const char *name)
{
    return CreateEvent(attr, manual, initial, name);
}

/* Waits until lock-held condition `done` holds or ms have passed (0xFFFFFFFF: no limit). */
static int wait_until(int (*done)(void *), void *arg, uint32_t ms)
{
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += ms / 1000;
    until.tv_nsec += (long)(ms % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
    while (!done(arg)) {
        if (ms == 0xFFFFFFFFu) pthread_cond_wait(&changed, &lock);
        else if (pthread_cond_timedwait(&changed, &lock, &until) == ETIMEDOUT) return done(arg);
    }
    return 1;
}

static int event_is_set(void *arg)
{
    event_t *e = event_of((intptr_t)arg);
    return !e || e->set;
}

uint32_t WaitForSingleObject(intptr_t h, uint32_t ms)
{
    pthread_mutex_lock(&lock);
    event_t *e = event_of(h);
    if (!e) { pthread_mutex_unlock(&lock); errno = ERROR_INVALID_HANDLE; return 0xFFFFFFFFu; }
    int ok = wait_until(event_is_set, (void *)h, ms);
    if (ok && !e->manual) e->set = 0;
    pthread_mutex_unlock(&lock);
    return ok ? 0 : WAIT_TIMEOUT;
}

static int request_done(void *arg)
{
    return ((OVERLAPPED *)arg)->Internal != STATUS_PENDING;
}

int GetOverlappedResult(intptr_t h, void *ovl_, uint32_t *n, int wait)
{
    OVERLAPPED *ovl = ovl_;
    (void)h;
    pthread_mutex_lock(&lock);
    if (!request_done(ovl)) {
        if (!wait) { pthread_mutex_unlock(&lock); errno = ERROR_IO_INCOMPLETE; return 0; }
        wait_until(request_done, ovl, 0xFFFFFFFFu);
    }
    uintptr_t status = ovl->Internal;
    if (n) *n = (uint32_t)ovl->InternalHigh;
    pthread_mutex_unlock(&lock);
    if (status != 0) { errno = ERROR_OPERATION_ABORTED; return 0; }
    return 1;
}

/* Cancels the calling thread's pending reads on the device. */
int CancelIo(intptr_t h)
{
    pthread_mutex_lock(&lock);
    dev_t_ *d = dev_of(h);
    if (!d) { pthread_mutex_unlock(&lock); errno = ERROR_INVALID_HANDLE; return 0; }
    for (int i = 0; i < d->npending; ) {
        if (pthread_equal(d->pending[i].thread, pthread_self())) {
            finish(d->pending[i].ovl, STATUS_CANCELLED, 0);
            memmove(d->pending + i, d->pending + i + 1, (--d->npending - i) * sizeof d->pending[0]);
        } else i++;
    }
    pthread_mutex_unlock(&lock);
    return 1;
}
