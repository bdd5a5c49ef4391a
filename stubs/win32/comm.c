/* Stand-in for the kernel32.dll serial-port and file calls (CreateFile, ReadFile, WriteFile,
   CloseHandle, SetCommTimeouts, Get/SetCommState, EscapeCommFunction, PurgeComm,
   ClearCommError, DeviceIoControl), the SetupAPI device-interface calls for the flash logger
   driver (SetupDiEnumDeviceInterfaces, SetupDiGetDeviceInterfaceDetail) that the project's Win32
   class imports. The FTDI D2XX calls (ftdi.c) share its ports.
   Devices come from the settings (stub.h):
     COMn=host:port               a serial port, opened as "COMn" or "\\.\COMn"
     COMn.garble=N                the first N bytes read after each open arrive inverted (line noise)
     flash=host:port              the flash logger driver's device, found by its interface class
   Opening a device connects to its host:port; its bytes then travel both ways over that
   connection. Paths and handles that are not these go to the HID stand-in's hooks (stub.h). */
#include "stub.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <time.h>
#include <unistd.h>
#include <sys/ioctl.h>
#include <sys/socket.h>

#define INVALID_HANDLE ((intptr_t)-1)
#define MAX_PORTS 64
#define HANDLE_BASE 0x100       /* file handles: HANDLE_BASE + slot */
#define MAXDWORD 0xFFFFFFFFu
#define FLASH_PATH "\\\\?\\stub#flash#0"

/* The flash driver's device interface class: the value JalreNex.Win32.GUID_CLASS_FLASH holds,
   {6B2B7D5E-0C31-4F0E-9A3D-5E6A0F4C1B72}, in its in-memory (little-endian) layout. */
static const uint8_t guid_flash[16] = { 0x5E, 0x7D, 0x2B, 0x6B, 0x31, 0x0C, 0x0E, 0x4F,
                                        0x9A, 0x3D, 0x5E, 0x6A, 0x0F, 0x4C, 0x1B, 0x72 };

typedef struct {
    uint32_t ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant,
             WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

typedef struct { uint32_t flags, cbInQue, cbOutQue; } COMSTAT;

#define DCB_SIZE 28             /* DCBlength, BaudRate, flags, 3 words, 3 bytes, 5 chars, word */

typedef struct {
    int used, fd, garble, dtr;
    COMMTIMEOUTS to;
    uint8_t dcb[DCB_SIZE];
} port_t;

static port_t ports[MAX_PORTS];
static pthread_mutex_t ports_lock = PTHREAD_MUTEX_INITIALIZER;

static port_t *port_of(intptr_t h)
{
    intptr_t i = h - HANDLE_BASE;
    return (i >= 0 && i < MAX_PORTS && ports[i].used) ? &ports[i] : NULL;
}

int stub_is_port(intptr_t h) { return port_of(h) != NULL; }

intptr_t stub_port_open(const char *hostport, const char *garble_key)
{
    int fd = stub_connect(hostport);
    if (fd < 0) { errno = 2; return INVALID_HANDLE; }     /* ERROR_FILE_NOT_FOUND */
    pthread_mutex_lock(&ports_lock);
    for (int i = 0; i < MAX_PORTS; i++) {
        if (ports[i].used) continue;
        port_t *p = &ports[i];
        memset(p, 0, sizeof *p);
        p->used = 1;
        p->fd = fd;
        p->garble = garble_key ? (int)stub_get_int(garble_key, 0) : 0;
        uint32_t len = DCB_SIZE, baud = 9600;
        memcpy(p->dcb, &len, 4);
        memcpy(p->dcb + 4, &baud, 4);
        p->dcb[18] = 8;         /* ByteSize */
        pthread_mutex_unlock(&ports_lock);
        return HANDLE_BASE + i;
    }
    pthread_mutex_unlock(&ports_lock);
    close(fd);
    errno = 4;                  /* ERROR_TOO_MANY_OPEN_FILES */
    return INVALID_HANDLE;
}

static uint32_t bytes_waiting(port_t *p)
{
    int n = 0;
    return ioctl(p->fd, FIONREAD, &n) == 0 && n > 0 ? (uint32_t)n : 0;
}

static void purge_rx(port_t *p)
{
    uint8_t tmp[512];
    while (recv(p->fd, tmp, sizeof tmp, MSG_DONTWAIT) > 0) {}
}

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

/* Reads as a Windows serial port does with the COMMTIMEOUTS in force: until n bytes, the total
   timeout (multiplier * n + constant), or an interval timeout between bytes; all-zero timeouts
   wait for the n bytes; an interval of MAXDWORD with zero totals returns what is waiting. */
static uint32_t port_read(port_t *p, uint8_t *buf, uint32_t n)
{
    const COMMTIMEOUTS *t = &p->to;
    uint32_t got = 0;
    int immediate = t->ReadIntervalTimeout == MAXDWORD && !t->ReadTotalTimeoutMultiplier && !t->ReadTotalTimeoutConstant;
    long long total = (long long)t->ReadTotalTimeoutMultiplier * n + t->ReadTotalTimeoutConstant;
    long long deadline = total ? now_ms() + total : -1;
    while (got < n) {
        int wait = -1;
        if (immediate) wait = 0;
        else {
            if (deadline >= 0) {
                long long left = deadline - now_ms();
                if (left <= 0) break;
                wait = (int)left;
            }
            if (got && t->ReadIntervalTimeout && t->ReadIntervalTimeout != MAXDWORD
                && (wait < 0 || (long long)t->ReadIntervalTimeout < wait))
                wait = (int)t->ReadIntervalTimeout;
        }
        struct pollfd pfd = { p->fd, POLLIN, 0 };
        int r = poll(&pfd, 1, wait);
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) break;
        ssize_t k = recv(p->fd, buf + got, n - got, MSG_DONTWAIT);
        if (k <= 0) break;      /* device gone */
        got += (uint32_t)k;
    }
    for (uint32_t i = 0; i < got && p->garble > 0; i++, p->garble--)
        buf[i] ^= 0xFF;
    return got;
}

static uint32_t port_write(port_t *p, const uint8_t *buf, uint32_t n)
{
    uint32_t done = 0;
    while (done < n) {
        ssize_t k = send(p->fd, buf + done, n - done, MSG_NOSIGNAL);
        if (k < 0 && errno == EINTR) continue;
        if (k <= 0) break;
        done += (uint32_t)k;
    }
    return done;
}

int stub_port_close(intptr_t h)
{
    port_t *p = port_of(h);
    if (!p) return 0;
    pthread_mutex_lock(&ports_lock);
    close(p->fd);
    p->used = 0;
    pthread_mutex_unlock(&ports_lock);
    return 1;
}

/* ---------------- kernel32 ---------------- */

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, uint32_t sec,
                    uint32_t disposition, uint32_t flags, uint32_t tmpl)
{
    (void)access; (void)share; (void)sec; (void)disposition; (void)flags; (void)tmpl;
    if (!name) { errno = 2; return INVALID_HANDLE; }
    if (strcmp(name, FLASH_PATH) == 0)
        return stub_port_open(stub_get("flash"), NULL);
    const char *port = strncmp(name, "\\\\.\\", 4) == 0 ? name + 4 : name;
    if (strncmp(port, "COM", 3) == 0 && port[3] >= '1' && port[3] <= '9') {
        char key[40];
        const char *hostport = stub_get(port);
        if (!hostport) { errno = 2; return INVALID_HANDLE; }
        snprintf(key, sizeof key, "%s.garble", port);
        return stub_port_open(hostport, key);
    }
    if (hid_open) return hid_open(name);
    errno = 2;
    return INVALID_HANDLE;
}

intptr_t CreateFileA(const char *name, uint32_t access, uint32_t share, uint32_t sec,
                     uint32_t disposition, uint32_t flags, uint32_t tmpl)
{
    return CreateFile(name, access, share, sec, disposition, flags, tmpl);
}

int ReadFile(intptr_t h, uint8_t *buf, uint32_t n, uint32_t *got, void *ovl)
{
    port_t *p = port_of(h);
    if (!p) return hid_read ? hid_read(h, buf, n, got, ovl) : 0;
    *got = port_read(p, buf, n);
    return 1;
}

int WriteFile(intptr_t h, const uint8_t *buf, uint32_t n, uint32_t *done, void *ovl)
{
    port_t *p = port_of(h);
    if (!p) return hid_write ? hid_write(h, buf, n, done, ovl) : 0;
    *done = port_write(p, buf, n);
    return *done == n;
}

int CloseHandle(intptr_t h)
{
    if (port_of(h)) return stub_port_close(h);
    return hid_close ? hid_close(h) : 0;
}

int SetCommTimeouts(intptr_t h, const COMMTIMEOUTS *to)
{
    port_t *p = port_of(h);
    if (!p) return 0;
    p->to = *to;
    return 1;
}

int GetCommState(intptr_t h, uint8_t *dcb)
{
    port_t *p = port_of(h);
    if (!p) return 0;
    memcpy(dcb, p->dcb, DCB_SIZE);
    return 1;
}

int SetCommState(intptr_t h, const uint8_t *dcb)
{
    port_t *p = port_of(h);
    if (!p) return 0;
    memcpy(p->dcb, dcb, DCB_SIZE);
    return 1;
}

int EscapeCommFunction(intptr_t h, uint32_t func)
{
    port_t *p = port_of(h);
    if (!p) return 0;
    if (func == 5) p->dtr = 1;          /* SETDTR */
    else if (func == 6) p->dtr = 0;     /* CLRDTR */
    return 1;
}

int PurgeComm(intptr_t h, uint32_t flags)
{
    port_t *p = port_of(h);
    if (!p) return 0;
    if (flags & 8) purge_rx(p);         /* PURGE_RXCLEAR; nothing is ever held for sending */
    return 1;
}

int ClearCommError(intptr_t h, uint32_t *errors, COMSTAT *stat)
{
    port_t *p = port_of(h);
    if (!p) return 0;
    if (errors) *errors = 0;
    if (stat) { stat->flags = 0; stat->cbInQue = bytes_waiting(p); stat->cbOutQue = 0; }
    return 1;
}

/* The flash logger driver's control codes: 0x222008 and 0x22200C discard pending input (sent
   before a probe and to resynchronise); 0x222010 returns in its first out byte how many bytes
   (at most 255) are waiting. */
int DeviceIoControl(intptr_t h, uint32_t code, void *in, int in_size, void *out, int out_size,
                    int *returned, void *ovl)
{
    (void)in; (void)in_size; (void)ovl;
    port_t *p = port_of(h);
    if (returned) *returned = 0;
    if (!p) return 0;
    switch (code) {
    case 0x222008:
    case 0x22200C:
        purge_rx(p);
        return 1;
    case 0x222010:
        if (!out || out_size < 1) return 0;
        uint32_t n = bytes_waiting(p);
        ((uint8_t *)out)[0] = n > 255 ? 255 : (uint8_t)n;
        if (returned) *returned = 1;
        return 1;
    }
    errno = 1;                  /* ERROR_INVALID_FUNCTION */
    return 0;
}

/* ---------------- SetupAPI device interfaces ---------------- */

typedef struct { int32_t cbSize; uint8_t guid[16]; uint32_t flags; intptr_t reserved; } SP_DEVICE_INTERFACE_DATA;

/* Path of interface `index` of class `guid`, or 0 when there is none. */
static int interface_path(const void *guid, uint32_t index, char *path, size_t size)
{
    if (memcmp(guid, guid_flash, 16) == 0) {
        if (index != 0 || !stub_get("flash")) return 0;
        snprintf(path, size, "%s", FLASH_PATH);
        return 1;
    }
    return hid_interface_path ? hid_interface_path(guid, index, path, size) : 0;
}

int SetupDiEnumDeviceInterfaces(intptr_t set, void *devinfo, const uint8_t *guid, uint32_t index,
                                SP_DEVICE_INTERFACE_DATA *data)
{
    (void)set; (void)devinfo;
    char path[256];
    if (!interface_path(guid, index, path, sizeof path)) { errno = 259; return 0; }  /* ERROR_NO_MORE_ITEMS */
    memcpy(data->guid, guid, 16);
    data->flags = 1;            /* SPINT_ACTIVE */
    data->reserved = index;
    return 1;
}

/* The detail block is cbSize (4 bytes) then the path. Under Mono on Linux the caller reads it
   with PtrToStringAuto, which takes a UTF-8 string, so that is what is written. */
int SetupDiGetDeviceInterfaceDetail(intptr_t set, const SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail,
                                    int size, int *required, void *devinfo)
{
    (void)set; (void)devinfo;
    char path[256];
    if (!interface_path(data->guid, (uint32_t)data->reserved, path, sizeof path)) { errno = 259; return 0; }
    int need = 4 + (int)strlen(path) + 1;
    if (required) *required = need;
    if (!detail || size < need) { errno = 122; return 0; }     /* ERROR_INSUFFICIENT_BUFFER */
    memcpy(detail + 4, path, need - 4);
    return 1;
}
