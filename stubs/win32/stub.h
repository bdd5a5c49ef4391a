/* Stand-in for the Windows DLLs (kernel32, setupapi, advapi32, hid, ftd2xx) that the
   project's Win32 and HID classes and the proxy import, for running under Mono on Linux.
   Shared helpers: settings and loopback connections. */
#ifndef WIN32STUB_H
#define WIN32STUB_H
#include <stdint.h>
#include <stddef.h>

/* Value of `key` in the settings file named by the environment variable WIN32STUB_CONF
   (lines of key=value, # starts a comment), or NULL. The file is read again when it or the variable changes. */
const char *stub_get(const char *key);
/* Integer setting, or `def` when absent. */
long stub_get_int(const char *key, long def);
/* Connects to "host:port" (loopback); returns a socket or -1. */
int stub_connect(const char *hostport);
/* Serial-style ports (comm.c): connects to "host:port" and returns a handle that ReadFile,
   WriteFile, the comm calls and CloseHandle serve (the first N bytes read are inverted, N from
   setting garble_key if given), or -1. */
intptr_t stub_port_open(const char *hostport, const char *garble_key);
int stub_is_port(intptr_t h);
int stub_port_close(intptr_t h);
/* Optional hooks for the HID stand-in. comm.c owns CreateFile (UTF-8 name), ReadFile, WriteFile,
   CloseHandle, SetupDiEnumDeviceInterfaces and SetupDiGetDeviceInterfaceDetail; paths and
   handles that are not its ports (handles 0x100-0x13F) go to these when defined. */
intptr_t hid_open(const char *path) __attribute__((weak));
int hid_read(intptr_t h, void *buf, uint32_t n, uint32_t *got, void *ovl) __attribute__((weak));
int hid_write(intptr_t h, const void *buf, uint32_t n, uint32_t *done, void *ovl) __attribute__((weak));
int hid_close(intptr_t h) __attribute__((weak));
/* Path of device interface `index` of class `guid` (16 bytes), 0 when none. */
int hid_interface_path(const void *guid, uint32_t index, char *path, size_t size) __attribute__((weak));
#endif
