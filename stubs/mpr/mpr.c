/*
 * Stand-in for Windows' mpr.dll (network shares), built into libmpr.so beside the program and the
 * tests, where Mono finds it for mpr.dll. WNetAddConnection2 reads the NETRESOURCE it is given: a
 * UNC remote name (\\host\share) is connected and recorded (0), one already recorded gives 1219
 * (ERROR_SESSION_CREDENTIAL_CONFLICT), any other name gives 67 (ERROR_BAD_NET_NAME).
 * WNetCancelConnection2 forgets a recorded name (0), else 2250 (ERROR_NOT_CONNECTED).
 */
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_BAD_NET_NAME 67
#define ERROR_NOT_CONNECTED 2250
#define ERROR_SESSION_CREDENTIAL_CONFLICT 1219
#define MAX_CONNECTIONS 64

struct net_resource {
    int scope, type, display_type, usage;
    const char *local_name, *remote_name, *comment, *provider;
};

static char *connections[MAX_CONNECTIONS];

static int is_unc(const char *name)
{
    if (!name || name[0] != '\\' || name[1] != '\\' || name[2] == '\0' || name[2] == '\\') return 0;
    const char *share = strchr(name + 2, '\\');
    return share && share[1] != '\0' && share[1] != '\\';
}

int WNetAddConnection2(const struct net_resource *resource, const char *password, const char *username, int flags)
{
    (void)password; (void)username; (void)flags;
    if (!resource || !is_unc(resource->remote_name)) return ERROR_BAD_NET_NAME;
    for (int i = 0; i < MAX_CONNECTIONS; i++)
        if (connections[i] && strcasecmp(connections[i], resource->remote_name) == 0) return ERROR_SESSION_CREDENTIAL_CONFLICT;
    for (int i = 0; i < MAX_CONNECTIONS; i++) {
        if (!connections[i]) {
            connections[i] = strdup(resource->remote_name);
            return 0;
        }
    }
    return ERROR_BAD_NET_NAME;
}

int WNetCancelConnection2(const char *name, int flags, int force)
{
    (void)flags; (void)force;
    for (int i = 0; name && i < MAX_CONNECTIONS; i++) {
        if (connections[i] && strcasecmp(connections[i], name) == 0) {
            free(connections[i]);
            connections[i] = NULL;
            return 0;
        }
    }
    return ERROR_NOT_CONNECTED;
}
