/* Stand-in for the Windows DLLs (kernel32, setupapi, advapi32, hid, ftd2xx) that the
   project's Win32 and HID classes and the proxy import, for running under Mono on Linux.
   Shared helpers: settings and loopback connections. */
#ifndef WIN32STUB_H
#define WIN32STUB_H
#include <stdint.h>
#include <stddef.h>

/* Value of `key` in the settings file named by the environment variable WIN32STUB_CONF
   (lines of key=value, # starts a comment), or NULL. The file is read again when it changes. */
const char *stub_get(const char *key);
/* Integer setting, or `def` when absent. */
long stub_get_int(const char *key, long def);
/* Connects to "host:port" (loopback); returns a socket or -1. */
int stub_connect(const char *hostport);
#endif
