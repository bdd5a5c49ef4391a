/* Stand-in for the FTDI D2XX driver (ftd2xx.dll) calls that the project's Win32 class imports:
   the device list, open by index for the latency timer, and the FT_W32_* file and comm calls.
   Devices come from the settings (stub.h):
     ftdiN=id,locid,host:port     FTDI device N (N = 0, 1, ... without gaps); id as VID<<16|PID
   FT_W32_CreateFile connects to host:port; the handle is a serial port of comm.c. */
#include "stub.h"
#include <stdio.h>
#include <stdlib.h>

#define INVALID_HANDLE ((intptr_t)-1)
#define FT_HANDLE_BASE 0x200    /* FT_Open handles: FT_HANDLE_BASE + device index */
#define FT_MAX_DEVICES 64

typedef struct { uint32_t flags, cbInQue, cbOutQue; } COMSTAT;

int ReadFile(intptr_t h, uint8_t *buf, uint32_t n, uint32_t *got, void *ovl);
int WriteFile(intptr_t h, const uint8_t *buf, uint32_t n, uint32_t *done, void *ovl);
int SetCommTimeouts(intptr_t h, const void *to);
int GetCommState(intptr_t h, uint8_t *dcb);
int SetCommState(intptr_t h, const uint8_t *dcb);
int PurgeComm(intptr_t h, uint32_t flags);
int ClearCommError(intptr_t h, uint32_t *errors, COMSTAT *stat);

#define FT_OK 0
#define FT_INVALID_HANDLE 1
#define FT_DEVICE_NOT_FOUND 2
#define FT_DEVICE_NOT_OPENED 3

/* Parses setting ftdi<index> "id,locid,host:port"; returns the host:port part or NULL. */
static const char *ftdi_device(uint32_t index, uint32_t *id, uint32_t *loc)
{
    char key[24];
    snprintf(key, sizeof key, "ftdi%u", index);
    const char *v = stub_get(key);
    if (!v) return NULL;
    char *end;
    *id = (uint32_t)strtoul(v, &end, 0);
    if (*end != ',') return NULL;
    *loc = (uint32_t)strtoul(end + 1, &end, 0);
    return *end == ',' ? end + 1 : NULL;
}

uint32_t FT_CreateDeviceInfoList(uint32_t *count)
{
    uint32_t id, loc, n = 0;
    while (ftdi_device(n, &id, &loc)) n++;
    *count = n;
    return FT_OK;
}

uint32_t FT_GetDeviceInfoDetail(uint32_t index, uint32_t *flags, uint32_t *type, uint32_t *id,
                                uint32_t *loc, char *serial, char *desc, intptr_t *handle)
{
    if (!ftdi_device(index, id, loc)) return FT_DEVICE_NOT_FOUND;
    *flags = 0;
    *type = 5;                  /* FT_DEVICE_232R */
    if (serial) snprintf(serial, 16, "STUB%04X", index);
    if (desc) snprintf(desc, 64, "USB logger %u", index);
    *handle = 0;
    return FT_OK;
}

uint32_t FT_Open(int index, intptr_t *handle)
{
    uint32_t id, loc;
    if (index < 0 || !ftdi_device((uint32_t)index, &id, &loc)) return FT_DEVICE_NOT_FOUND;
    *handle = FT_HANDLE_BASE + index;
    return FT_OK;
}

uint32_t FT_SetLatencyTimer(intptr_t handle, uint8_t ms)
{
    uint32_t id, loc;
    (void)ms;
    intptr_t i = handle - FT_HANDLE_BASE;
    return i >= 0 && ftdi_device((uint32_t)i, &id, &loc) ? FT_OK : FT_INVALID_HANDLE;
}

uint32_t FT_Close(intptr_t handle)
{
    return handle >= FT_HANDLE_BASE && handle < FT_HANDLE_BASE + FT_MAX_DEVICES ? FT_OK : FT_INVALID_HANDLE;
}

/* Opens by location id (flag FT_OPEN_BY_LOCATION, 4), the only way the driver asks. */
intptr_t FT_W32_CreateFile(uint32_t name, uint32_t access, uint32_t share, uint32_t sec,
                           uint32_t create, uint32_t flags, uint32_t tmpl)
{
    (void)access; (void)share; (void)sec; (void)create; (void)tmpl;
    uint32_t id, loc;
    const char *hostport;
    if (!(flags & 4)) return INVALID_HANDLE;
    for (uint32_t i = 0; (hostport = ftdi_device(i, &id, &loc)); i++)
        if (loc == name) return stub_port_open(hostport, NULL);
    return INVALID_HANDLE;
}

int FT_W32_CloseHandle(intptr_t h) { return stub_port_close(h); }
int FT_W32_ReadFile(intptr_t h, uint8_t *buf, uint32_t n, uint32_t *got, void *ovl)
{
    return stub_is_port(h) ? ReadFile(h, buf, n, got, ovl) : 0;
}
int FT_W32_WriteFile(intptr_t h, const uint8_t *buf, uint32_t n, uint32_t *done, void *ovl)
{
    return stub_is_port(h) ? WriteFile(h, buf, n, done, ovl) : 0;
}
int FT_W32_SetCommTimeouts(intptr_t h, const void *to) { return SetCommTimeouts(h, to); }
int FT_W32_GetCommState(intptr_t h, uint8_t *dcb) { return GetCommState(h, dcb); }
int FT_W32_SetCommState(intptr_t h, const uint8_t *dcb) { return SetCommState(h, dcb); }
int FT_W32_PurgeComm(intptr_t h, uint32_t flags) { return PurgeComm(h, flags); }
int FT_W32_ClearCommError(intptr_t h, uint32_t *errors, COMSTAT *stat) { return ClearCommError(h, errors, stat); }
