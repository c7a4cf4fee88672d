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

typedef void (*fDisConnect)(int login, char *ip, int port, void *user);
typedef void (*fHaveLogin)(int login, char *ip, int port, BOOL online, NET_DEVICEINFO info, int error, void *user, void *reserved);

enum kind { FREE, LOGIN };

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
    char ip[64];
    int port;
    const char *user, *password, *serial;
} dev = { "127.0.0.1", 37777, "admin", "admin123", "STANDIN-4CH-0001" };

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

/* The login error code for this address and account: 0 when the device takes it. */
static int check_login(const char *ip, int port, const char *user, const char *password)
{
    if (!ip || strcmp(ip, dev.ip) || port != dev.port)
    {
        return 3;
    }
    if (!user || strcmp(user, dev.user))
    {
        return 2;
    }
    return password && !strcmp(password, dev.password) ? 0 : 1;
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
