/*
 * Stand-in for mpr.dll, the Windows network share connection, which these machines lack: the two
 * calls VALNEMEX.cNetworkConnection makes. A local folder stands for the share: connecting
 * succeeds when the remote name is an existing directory (a local folder has no share password,
 * so the credentials are not checked), and the connection is kept until it is cancelled.
 * Built by test.sh into stubs/mpr/bin/libmpr.so; LiamNtfs.dll.config maps mpr.dll to it (Mono dllmap).
 */
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67
#define ERROR_NOT_CONNECTED 2250

typedef struct {
    int scope, type, display_type, usage;
    const char *local_name, *remote_name, *comment, *provider;
} NETRESOURCE;

struct connection { char *name; struct connection *next; };
static struct connection *connections;

int WNetAddConnection2(const NETRESOURCE *resource, const char *password, const char *user, int flags)
{
    struct stat st;
    if (!resource || !resource->remote_name || stat(resource->remote_name, &st) != 0 || !S_ISDIR(st.st_mode))
        return ERROR_BAD_NET_NAME;

    struct connection *c = malloc(sizeof *c);
    c->name = strdup(resource->remote_name);
    c->next = connections;
    connections = c;
    return NO_ERROR;
}

int WNetCancelConnection2(const char *name, int flags, int force)
{
    for (struct connection **p = &connections; *p; p = &(*p)->next)
        if (name && strcmp((*p)->name, name) == 0) {
            struct connection *c = *p;
            *p = c->next;
            free(c->name);
            free(c);
            return NO_ERROR;
        }
    return ERROR_NOT_CONNECTED;
}
