/*
 * Stand-in for the vendor's native client library (dhnetsdk and dhconfigsdk) and for the video
 * device behind it. It is not the vendor's code and opens no socket: one device, answering on
 * 127.0.0.1:37777 with the account admin / admin123, lives in this library's memory. stubs.targets
 * builds it with gcc and copies it beside the calling program under both file names that DhClient
 * imports. Failures set the last error to 0x80000000 | code, with codes from DhClient's own table.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;

#define CHANNELS 4
#define MAX_HANDLES 64
#define ERR_INVALID_HANDLE 4
#define ERR_ILLEGAL_PARAM 7

/* Layouts shared with src/DhStructs.cs. */
typedef struct
{
    unsigned char serial[48];
    unsigned char alarmIn, alarmOut, disk, dvrType, chanNum;
} NET_DEVICEINFO;

typedef struct
{
    unsigned year, month, day, hour, minute, second;
} NET_TIME;

typedef struct
{
    int ipVersion;
    char ip[64];
    int port;
    char mask[64], gateway[64], mac[40], type[32];
    unsigned char manufactory, definition, dhcp, reserved1, verifyData[88];
    char serial[48], softVersion[128], detailType[32], vendor[128], name[64], user[16], password[16];
} DEVICE_NET_INFO_EX;

typedef struct
{
    unsigned size;
    int videoIn, videoOut, remoteDec;
    char type[32], vendor[16];
} DH_PRODUCTION_DEFNITION;

/* AV_CFG_ChannelName, the struct of the ChannelTitle config. */
typedef struct
{
    int structSize, serial;
    char name[256];
} CHANNEL_NAME;

_Static_assert(sizeof(NET_DEVICEINFO) == 53 && sizeof(NET_TIME) == 24 && sizeof(DEVICE_NET_INFO_EX) == 796 && sizeof(CHANNEL_NAME) == 264, "layout");

typedef void (*fDisConnect)(int login, char *ip, int port, void *user);
typedef void (*fHaveLogin)(int login, char *ip, int port, BOOL online, NET_DEVICEINFO info, int error, void *user, void *reserved);
typedef void (*fSearchDevicesCB)(DEVICE_NET_INFO_EX *info, void *user);

enum kind { FREE, LOGIN, SEARCH };

/* One handle of any kind; a thread, where the kind has one, ends when stop is set. */
typedef struct
{
    int id, kind, online, has_thread;
    volatile int stop;
    pthread_t thread;
    pthread_mutex_t cb_lock; /* held while a callback runs, so that a change can wait for it */
    void *cb, *user;
    char ip[64], account[2][64];
    int port;
} handle;

static struct
{
    char ip[64], mask[64], gateway[64];
    int port;
    const char *user, *password, *serial, *mac, *type, *vendor;
    char names[CHANNELS][32];
    time_t clock_offset;
} dev = { "127.0.0.1", "255.0.0.0", "127.0.0.254", 37777, "admin", "admin123", "STANDIN-4CH-0001", "02:00:00:00:37:77", "IPC-STANDIN",
          "StandIn", { "Channel 1", "Channel 2", "Channel 3", "Channel 4" } };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static handle handles[MAX_HANDLES];
static int next_id = 1000;
static __thread unsigned last_error;
static fDisConnect disconnect_cb;
static void *disconnect_user;

static void unlock_it(pthread_mutex_t **m) { pthread_mutex_unlock(*m); }
/* Holds the device lock until the function returns. */
#define LOCKED pthread_mutex_t *held __attribute__((cleanup(unlock_it))) = &lock; pthread_mutex_lock(held)

static int fail(unsigned code)
{
    last_error = 0x80000000u | code;
    return 0;
}

static handle *find(int id, int kind)
{
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (id && handles[i].id == id && handles[i].kind == kind && !handles[i].stop)
        {
            return &handles[i];
        }
    }
    return NULL;
}

/* A new handle, or NULL with a system error when all are taken. */
static handle *open_handle(int kind)
{
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (!handles[i].id)
        {
            handles[i].id = next_id++;
            handles[i].kind = kind;
            return &handles[i];
        }
    }
    fail(1);
    return NULL;
}

static void start_thread(handle *h, void *(*run)(void *))
{
    h->has_thread = !pthread_create(&h->thread, NULL, run, h);
}

/* Stops the handle's thread and waits for it; called and returns with the device lock held. */
static void stop_thread(handle *h)
{
    h->stop = 1;
    if (h->has_thread)
    {
        pthread_mutex_unlock(&lock);
        pthread_join(h->thread, NULL);
        pthread_mutex_lock(&lock);
        h->has_thread = 0;
    }
}

static void close_handle(handle *h)
{
    stop_thread(h);
    memset(h, 0, sizeof *h);
}

/* Sleeps up to ms milliseconds, less when the handle is stopped. */
static void nap(handle *h, int ms)
{
    for (int i = 0; i < ms && !h->stop; i += 5)
    {
        usleep(5000);
    }
}

/* A login that is online, or NULL with an invalid-handle error. */
static handle *find_login(int id)
{
    handle *h = find(id, LOGIN);
    if (!h || !h->online)
    {
        fail(ERR_INVALID_HANDLE);
        return NULL;
    }
    return h;
}

/* The login error code for this account: 0 when the device takes it. */
static int check_account(const char *user, const char *password)
{
    if (!user || strcmp(user, dev.user))
    {
        return 2;
    }
    return password && !strcmp(password, dev.password) ? 0 : 1;
}

static int check_login(const char *ip, int port, const char *user, const char *password)
{
    return !ip || strcmp(ip, dev.ip) || port != dev.port ? 3 : check_account(user, password);
}

static void device_info(NET_DEVICEINFO *info)
{
    memset(info, 0, sizeof *info);
    strcpy((char *)info->serial, dev.serial);
    info->alarmIn = 2;
    info->alarmOut = 1;
    info->disk = 1;
    info->dvrType = 1;
    info->chanNum = CHANNELS;
}

unsigned CLIENT_GetLastError(void)
{
    return last_error;
}

BOOL CLIENT_Init(fDisConnect cb, void *user)
{
    LOCKED;
    disconnect_cb = cb;
    disconnect_user = user;
    return 1;
}

void CLIENT_Cleanup(void)
{
    LOCKED;
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (handles[i].id)
        {
            close_handle(&handles[i]);
        }
    }
}

int CLIENT_Login(const char *ip, unsigned short port, const char *user, const char *password, NET_DEVICEINFO *info, int *error)
{
    LOCKED;
    handle *h;
    *error = check_login(ip, port, user, password);
    if (*error || !(h = open_handle(LOGIN)))
    {
        return 0;
    }
    h->online = 1;
    snprintf(h->ip, sizeof h->ip, "%s", ip);
    h->port = port;
    device_info(info);
    return h->id;
}

BOOL CLIENT_Logout(int login)
{
    LOCKED;
    handle *h = find(login, LOGIN);
    if (!h)
    {
        return fail(ERR_INVALID_HANDLE);
    }
    close_handle(h);
    return 1;
}

static void *report_login(void *arg)
{
    handle *h = arg;
    NET_DEVICEINFO info;
    pthread_mutex_lock(&lock);
    int error = check_login(h->ip, h->port, h->account[0], h->account[1]);
    h->online = !error;
    device_info(&info);
    pthread_mutex_unlock(&lock);
    ((fHaveLogin)h->cb)(h->id, h->ip, h->port, !error, info, error, h->user, NULL);
    return NULL;
}

int CLIENT_StartLogin(const char *ip, unsigned short port, const char *user, const char *password, int specCap, void *capParam, fHaveLogin cb, void *userData)
{
    LOCKED;
    handle *h;
    if (!cb)
    {
        return fail(ERR_ILLEGAL_PARAM);
    }
    if (!(h = open_handle(LOGIN)))
    {
        return 0;
    }
    snprintf(h->ip, sizeof h->ip, "%s", ip);
    snprintf(h->account[0], sizeof h->account[0], "%s", user);
    snprintf(h->account[1], sizeof h->account[1], "%s", password);
    h->port = port;
    h->cb = (void *)cb;
    h->user = userData;
    start_thread(h, report_login);
    return h->id;
}

BOOL CLIENT_StopLogin(int login)
{
    return CLIENT_Logout(login);
}

static void *report_device(void *arg)
{
    handle *h = arg;
    while (!h->stop)
    {
        DEVICE_NET_INFO_EX info = { 4 };
        pthread_mutex_lock(&lock);
        strcpy(info.ip, dev.ip);
        info.port = dev.port;
        strcpy(info.mask, dev.mask);
        strcpy(info.gateway, dev.gateway);
        strcpy(info.mac, dev.mac);
        strcpy(info.type, dev.type);
        strcpy(info.serial, dev.serial);
        pthread_mutex_unlock(&lock);
        ((fSearchDevicesCB)h->cb)(&info, h->user);
        nap(h, 200);
    }
    return NULL;
}

int CLIENT_StartSearchDevices(fSearchDevicesCB cb, void *user, const char *localIp)
{
    LOCKED;
    handle *h;
    if (!cb)
    {
        return fail(ERR_ILLEGAL_PARAM);
    }
    if (!(h = open_handle(SEARCH)))
    {
        return 0;
    }
    h->cb = (void *)cb;
    h->user = user;
    start_thread(h, report_device);
    return h->id;
}

BOOL CLIENT_StopSearchDevices(int search)
{
    LOCKED;
    handle *h = find(search, SEARCH);
    if (!h)
    {
        return fail(ERR_INVALID_HANDLE);
    }
    close_handle(h);
    return 1;
}

/* Sets the device's address when the MAC and account fit; every login to it then drops. */
BOOL CLIENT_ModifyDevice(DEVICE_NET_INFO_EX *info, unsigned waitTime, int *error, void *localIp, void *reserved)
{
    LOCKED;
    int dropped[MAX_HANDLES], count = 0, port = dev.port;
    char ip[64];
    if (strcmp(info->mac, dev.mac) || (*error = check_account(info->user, info->password)))
    {
        return fail(ERR_ILLEGAL_PARAM);
    }
    strcpy(ip, dev.ip);
    snprintf(dev.ip, sizeof dev.ip, "%s", info->ip);
    snprintf(dev.mask, sizeof dev.mask, "%s", info->mask);
    snprintf(dev.gateway, sizeof dev.gateway, "%s", info->gateway);
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (handles[i].kind == LOGIN && handles[i].online && !handles[i].stop)
        {
            dropped[count++] = handles[i].id;
            close_handle(&handles[i]);
        }
    }
    fDisConnect cb = disconnect_cb;
    void *user = disconnect_user;
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < count && cb; i++)
    {
        cb(dropped[i], ip, port, user);
    }
    pthread_mutex_lock(&lock);
    return 1;
}

BOOL CLIENT_QueryProductionDefinition(int login, DH_PRODUCTION_DEFNITION *definition, int waitTime)
{
    LOCKED;
    DH_PRODUCTION_DEFNITION full = { definition->size, CHANNELS, 1, 0 };
    if (!find_login(login))
    {
        return 0;
    }
    if (!definition->size)
    {
        return fail(ERR_ILLEGAL_PARAM);
    }
    strcpy(full.type, dev.type);
    strcpy(full.vendor, dev.vendor);
    memcpy(definition, &full, definition->size < sizeof full ? definition->size : sizeof full);
    return 1;
}

/* Answers the watermark ability (17): supported, text only. */
BOOL CLIENT_QuerySystemInfo(int login, int type, char *buffer, int maxLen, int *returned, int waitTime)
{
    LOCKED;
    if (!find_login(login))
    {
        return 0;
    }
    if (type != 17 || maxLen < 4)
    {
        return fail(ERR_ILLEGAL_PARAM);
    }
    memcpy(buffer, "\1\0\0", 4);
    *returned = 4;
    return 1;
}

BOOL CLIENT_QueryChannelName(int login, char *buffer, int maxLen, int *count, int waitTime)
{
    LOCKED;
    if (!find_login(login))
    {
        return 0;
    }
    if (maxLen < (int)sizeof dev.names)
    {
        return fail(37);
    }
    memcpy(buffer, dev.names, sizeof dev.names);
    *count = CHANNELS;
    return 1;
}

/* The time command (0x0008, channel -1) is the only binary config; its NET_TIME is UTC. */
static BOOL check_time_config(int login, unsigned command, int channel, unsigned size)
{
    if (!find_login(login))
    {
        return 0;
    }
    return command == 0x0008 && channel == -1 && size >= sizeof(NET_TIME) ? 1 : fail(ERR_ILLEGAL_PARAM);
}

BOOL CLIENT_GetDevConfig(int login, unsigned command, int channel, NET_TIME *out, unsigned size, unsigned *returned, int waitTime)
{
    LOCKED;
    struct tm tm;
    time_t now = time(NULL) + dev.clock_offset;
    if (!check_time_config(login, command, channel, size))
    {
        return 0;
    }
    gmtime_r(&now, &tm);
    *out = (NET_TIME){ tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec };
    *returned = sizeof(NET_TIME);
    return 1;
}

BOOL CLIENT_SetDevConfig(int login, unsigned command, int channel, NET_TIME *in, unsigned size, int waitTime)
{
    LOCKED;
    struct tm tm = { in->second, in->minute, in->hour, in->day, in->month - 1, in->year - 1900 };
    if (!check_time_config(login, command, channel, size))
    {
        return 0;
    }
    dev.clock_offset = timegm(&tm) - time(NULL);
    return 1;
}

/* Reads "Name" out of the ChannelTitle JSON, {"Name":"..."}. */
static BOOL parse_title(const char *command, const char *json, char *name, size_t size)
{
    const char *start = strstr(json, "\"Name\""), *end;
    if (strcmp(command, "ChannelTitle") || !start || !(start = strchr(start + 6, ':')) || !(start = strchr(start, '"'))
        || !(end = strchr(++start, '"')) || (size_t)(end - start) >= size)
    {
        return fail(ERR_ILLEGAL_PARAM);
    }
    memcpy(name, start, end - start);
    name[end - start] = 0;
    return 1;
}

static BOOL write_title(const char *command, const char *name, char *json, unsigned size)
{
    if (strcmp(command, "ChannelTitle") || snprintf(json, size, "{\"Name\":\"%s\"}", name) >= (int)size)
    {
        return fail(ERR_ILLEGAL_PARAM);
    }
    return 1;
}

BOOL CLIENT_GetNewDevConfig(int login, const char *command, int channel, char *out, unsigned size, int *error, int waitTime)
{
    LOCKED;
    *error = 0;
    if (!find_login(login))
    {
        return 0;
    }
    return channel >= 0 && channel < CHANNELS ? write_title(command, dev.names[channel], out, size) : fail(ERR_ILLEGAL_PARAM);
}

BOOL CLIENT_SetNewDevConfig(int login, const char *command, int channel, const char *in, unsigned size, int *error, int *restart, int waitTime)
{
    LOCKED;
    *error = *restart = 0;
    if (!find_login(login))
    {
        return 0;
    }
    return channel >= 0 && channel < CHANNELS ? parse_title(command, in, dev.names[channel], sizeof dev.names[channel]) : fail(ERR_ILLEGAL_PARAM);
}

BOOL CLIENT_ParseData(const char *command, const char *in, CHANNEL_NAME *out, unsigned size, int *returned)
{
    if (size < sizeof *out || !parse_title(command, in, out->name, sizeof out->name))
    {
        return fail(ERR_ILLEGAL_PARAM);
    }
    out->structSize = sizeof *out;
    out->serial = 0;
    *returned = sizeof *out;
    return 1;
}

BOOL CLIENT_PacketData(const char *command, const CHANNEL_NAME *in, unsigned inSize, char *out, unsigned outSize)
{
    return inSize < sizeof *in ? fail(ERR_ILLEGAL_PARAM) : write_title(command, in->name, out, outSize);
}
