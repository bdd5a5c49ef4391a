/* Stand-in for the SetupAPI device-list calls and the advapi32 registry calls that
   InterfaceHandler.SelectInterface makes to list the serial ports (SetupDiGetClassDevs,
   SetupDiEnumDeviceInfo, SetupDiOpenDevRegKey, RegQueryValueEx, RegCloseKey,
   SetupDiGetDeviceRegistryProperty, SetupDiDestroyDeviceInfoList).
   The ports class lists one device per serial port in the settings (stub.h):
     COMn=host:port          the port (as comm.c opens it); its "PortName" value is "COMn"
     COMn.name=text          its friendly name (default "Communications Port (COMn)")
   A list made for any other class holds no device elements; the device-interface calls of that
   class (comm.c, HID) work on it as they please. Strings are the Ansi (UTF-8 under Mono) forms. */
#include "stub.h"
#include <stdio.h>
#include <string.h>
#include <errno.h>
#include <pthread.h>

#define MAX_SETS 32
#define MAX_COM 256
#define SET_BASE 0x7000         /* device info list handles: SET_BASE + slot */
#define KEY_BASE 0x7400         /* registry key handles: KEY_BASE + port number */
#define INVALID_HANDLE ((intptr_t)-1)

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define SPDRP_FRIENDLYNAME 12
#define REG_SZ 1

/* GUID_DEVCLASS_PORTS {4D36E978-E325-11CE-BFC1-08002BE10318}, in-memory layout */
static const uint8_t guid_ports[16] = { 0x78, 0xE9, 0x36, 0x4D, 0x25, 0xE3, 0xCE, 0x11,
                                        0xBF, 0xC1, 0x08, 0x00, 0x2B, 0xE1, 0x03, 0x18 };

typedef struct { int32_t cbSize; uint8_t guid[16]; uint32_t DevInst; intptr_t Reserved; } SP_DEVINFO_DATA;

typedef struct {
    int used;
    uint8_t guid[16];
    int count;
    int com[MAX_COM];           /* port number of each device element */
} devset_t;

static devset_t sets[MAX_SETS];
static pthread_mutex_t sets_lock = PTHREAD_MUTEX_INITIALIZER;

static devset_t *set_of(intptr_t h)
{
    intptr_t i = h - SET_BASE;
    return (i >= 0 && i < MAX_SETS && sets[i].used) ? &sets[i] : NULL;
}

/* The serial ports present now: every COMn the settings name. */
static void list_ports(devset_t *s)
{
    char key[16];
    for (int n = 1; n <= MAX_COM && s->count < MAX_COM; n++) {
        snprintf(key, sizeof key, "COM%d", n);
        if (stub_get(key)) s->com[s->count++] = n;
    }
}

intptr_t SetupDiGetClassDevs(const uint8_t *guid, void *enumerator, void *hwnd, uint32_t flags)
{
    (void)enumerator; (void)hwnd; (void)flags;
    intptr_t h = INVALID_HANDLE;
    pthread_mutex_lock(&sets_lock);
    for (int i = 0; i < MAX_SETS; i++) {
        if (sets[i].used) continue;
        memset(&sets[i], 0, sizeof sets[i]);
        sets[i].used = 1;
        if (guid) memcpy(sets[i].guid, guid, 16);
        if (guid && memcmp(guid, guid_ports, 16) == 0)
            list_ports(&sets[i]);
        h = SET_BASE + i;
        break;
    }
    pthread_mutex_unlock(&sets_lock);
    if (h == INVALID_HANDLE) errno = 8;     /* ERROR_NOT_ENOUGH_MEMORY */
    return h;
}

int SetupDiEnumDeviceInfo(intptr_t set, int index, SP_DEVINFO_DATA *data)
{
    devset_t *s = set_of(set);
    if (!s) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (index < 0 || index >= s->count) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    memcpy(data->guid, s->guid, 16);
    data->DevInst = s->com[index];
    data->Reserved = index;
    return 1;
}

/* The port number of a device element of a ports list, or 0. */
static int com_of(intptr_t set, const SP_DEVINFO_DATA *data)
{
    devset_t *s = set_of(set);
    if (!s || !data || data->Reserved < 0 || data->Reserved >= s->count) return 0;
    return s->com[data->Reserved];
}

intptr_t SetupDiOpenDevRegKey(intptr_t set, const SP_DEVINFO_DATA *data, int scope, int profile,
                              int keytype, int sam)
{
    (void)scope; (void)profile; (void)keytype; (void)sam;
    int n = com_of(set, data);
    if (!n) { errno = ERROR_INVALID_HANDLE; return INVALID_HANDLE; }
    return KEY_BASE + n;
}

/* Copies a string value with its terminator; ERROR_MORE_DATA with the size needed when the
   buffer is short. */
static int put_string(const char *text, uint8_t *buf, int *size, int error_short)
{
    int need = (int)strlen(text) + 1;
    int room = size ? *size : 0;
    if (size) *size = need;
    if (!buf || room < need) return error_short;
    memcpy(buf, text, need);
    return 0;
}

int RegQueryValueEx(intptr_t key, const char *name, int reserved, uint32_t *type, uint8_t *data,
                    int *size)
{
    (void)reserved;
    char text[16];
    intptr_t n = key - KEY_BASE;
    if (n < 1 || n > MAX_COM) return ERROR_INVALID_HANDLE;
    if (!name || strcmp(name, "PortName") != 0) return ERROR_FILE_NOT_FOUND;
    snprintf(text, sizeof text, "COM%d", (int)n);
    if (type) *type = REG_SZ;
    return put_string(text, data, size, ERROR_MORE_DATA);
}

int RegCloseKey(intptr_t key)
{
    intptr_t n = key - KEY_BASE;
    return (n >= 1 && n <= MAX_COM) ? 0 : ERROR_INVALID_HANDLE;
}

int SetupDiGetDeviceRegistryProperty(intptr_t set, const SP_DEVINFO_DATA *data, int property,
                                     int *type, uint8_t *buf, int bufsize, int *required)
{
    char key[24], text[256];
    int n = com_of(set, data);
    if (!n) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (property != SPDRP_FRIENDLYNAME) { errno = ERROR_INVALID_DATA; return 0; }
    snprintf(key, sizeof key, "COM%d.name", n);
    const char *name = stub_get(key);
    if (name) snprintf(text, sizeof text, "%s", name);
    else snprintf(text, sizeof text, "Communications Port (COM%d)", n);
    if (type) *type = REG_SZ;
    int err = put_string(text, buf, &bufsize, ERROR_INSUFFICIENT_BUFFER);
    if (required) *required = bufsize;
    if (err) { errno = err; return 0; }
    return 1;
}

int SetupDiDestroyDeviceInfoList(intptr_t set)
{
    pthread_mutex_lock(&sets_lock);
    devset_t *s = set_of(set);
    if (s) s->used = 0;
    pthread_mutex_unlock(&sets_lock);
    if (!s) { errno = ERROR_INVALID_HANDLE; return 0; }
    return 1;
}
