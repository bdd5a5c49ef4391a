/* Stand-in for the Windows DLLs: settings and loopback connections shared by the other files. */
#include "stub.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <sys/stat.h>
#include <sys/socket.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <netdb.h>
#include <unistd.h>

#define MAX_SETTINGS 128
static char keys[MAX_SETTINGS][64], vals[MAX_SETTINGS][256];
static int count;
static struct timespec loaded_mtime;
static char loaded_path[512];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void reload(void)
{
    const char *path = getenv("WIN32STUB_CONF");
    struct stat st;
    if (!path || stat(path, &st) != 0) { count = 0; return; }
    if (count && st.st_mtim.tv_sec == loaded_mtime.tv_sec && st.st_mtim.tv_nsec == loaded_mtime.tv_nsec
        && strcmp(path, loaded_path) == 0) return;
    FILE *f = fopen(path, "r");
    if (!f) return;
    char line[400];
    count = 0;
    while (fgets(line, sizeof line, f) && count < MAX_SETTINGS) {
        char *eq = strchr(line, '=');
        if (line[0] == '#' || !eq) continue;
        *eq = 0;
        line[strcspn(line, "\r\n")] = 0;
        eq[1 + strcspn(eq + 1, "\r\n")] = 0;
        snprintf(keys[count], sizeof keys[0], "%s", line);
        snprintf(vals[count], sizeof vals[0], "%s", eq + 1);
        count++;
    }
    fclose(f);
    loaded_mtime = st.st_mtim;
    snprintf(loaded_path, sizeof loaded_path, "%s", path);
}

const char *stub_get(const char *key)
{
    const char *r = NULL;
    pthread_mutex_lock(&lock);
    reload();
    for (int i = 0; i < count; i++)
        if (strcmp(keys[i], key) == 0) { r = vals[i]; break; }
    pthread_mutex_unlock(&lock);
    return r;
}

long stub_get_int(const char *key, long def)
{
    const char *v = stub_get(key);
    return v ? strtol(v, NULL, 0) : def;
}

int stub_connect(const char *hostport)
{
    char host[128];
    const char *colon = hostport ? strrchr(hostport, ':') : NULL;
    if (!colon || colon - hostport >= (long)sizeof host) return -1;
    memcpy(host, hostport, colon - hostport);
    host[colon - hostport] = 0;
    struct addrinfo hints = { .ai_family = AF_INET, .ai_socktype = SOCK_STREAM }, *ai;
    if (getaddrinfo(host, colon + 1, &hints, &ai) != 0) return -1;
    int s = socket(ai->ai_family, ai->ai_socktype, 0), one = 1;
    if (s >= 0 && connect(s, ai->ai_addr, ai->ai_addrlen) != 0) { close(s); s = -1; }
    if (s >= 0) setsockopt(s, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    freeaddrinfo(ai);
    return s;
}
