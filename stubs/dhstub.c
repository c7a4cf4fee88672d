/*
 * Stand-in for the vendor's native client library (dhnetsdk and dhconfigsdk) and for the video
 * device behind it. It is not the vendor's code and opens no socket: one device, answering on
 * 127.0.0.1:37777 with the account admin / admin123, lives in this library's memory. stubs.targets
 * builds it with gcc and copies it beside the calling program under both file names that DhClient
 * imports. Failures set the last error to 0x80000000 | code, with codes from DhClient's own table.
 */
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;

#define CHANNELS 4
#define MAX_HANDLES 64
#define ERR_INVALID_HANDLE 4
#define ERR_ILLEGAL_PARAM 7
#define FPS 25
#define BLOCK 64 /* bytes of one frame's data block */
#define RECORDS (CHANNELS * 9)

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

/* The vendor's 196 bytes; DhStructs.cs declares the fields up to end. */
typedef struct
{
    unsigned ch;
    char filename[128];
    unsigned size; /* KB */
    NET_TIME start, end;
    unsigned char rest[12];
} NET_RECORDFILE_INFO;

typedef struct
{
    unsigned char flag[32], reserved[64];
} NET_RECORD_STATUS;

_Static_assert(sizeof(NET_DEVICEINFO) == 53 && sizeof(NET_TIME) == 24 && sizeof(NET_RECORDFILE_INFO) == 196 && sizeof(DEVICE_NET_INFO_EX) == 796 && sizeof(CHANNEL_NAME) == 264, "layout");

typedef void (*fDisConnect)(int login, char *ip, int port, void *user);
typedef void (*fHaveLogin)(int login, char *ip, int port, BOOL online, NET_DEVICEINFO info, int error, void *user, void *reserved);
typedef void (*fSearchDevicesCB)(DEVICE_NET_INFO_EX *info, void *user);
typedef void (*fRealDataCallBack)(int handle, unsigned dataType, unsigned char *buffer, unsigned size, void *user);
typedef void (*fDownLoadPosCallBack)(int handle, unsigned total, unsigned done, void *user);
typedef BOOL (*fMessCallBack)(int command, int login, char *buffer, unsigned size, char *ip, int port, void *user);
typedef void (*fTimeDownLoadPosCallBack)(int handle, unsigned total, unsigned done, int index, NET_RECORDFILE_INFO info, void *user);

enum kind { FREE, LOGIN, SEARCH, REALPLAY, FIND, DOWNLOAD, PLAYBACK };

/* One handle of any kind; a thread, where the kind has one, ends when stop is set. */
typedef struct
{
    int id, kind, online, has_thread;
    volatile int stop;
    pthread_t thread;
    pthread_mutex_t cb_lock; /* held while a callback runs, so that a change can wait for it */
    void *cb, *user, *pos_cb, *pos_user;
    char ip[64], account[2][64];
    int port, channel, count, by_time, paused, backward, stepping, rate;
    long long pos, total;
    time_t from, to;
    FILE *file;
    NET_RECORDFILE_INFO files[RECORDS]; /* a download's files */
} handle;

static struct
{
    char ip[64], mask[64], gateway[64];
    int port;
    const char *user, *password, *serial, *mac, *type, *vendor;
    char names[CHANNELS][32], moving[CHANNELS];
    time_t clock_offset;
} dev = { "127.0.0.1", "255.0.0.0", "127.0.0.254", 37777, "admin", "admin123", "STANDIN-4CH-0001", "02:00:00:00:37:77", "IPC-STANDIN",
          "StandIn", { "Channel 1", "Channel 2", "Channel 3", "Channel 4" } };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static handle handles[MAX_HANDLES];
static int next_id = 1000;
static __thread unsigned last_error;
static fDisConnect disconnect_cb;
static void *disconnect_user;
static fMessCallBack message_cb;
static void *message_user;

static void unlock_it(pthread_mutex_t **m) { pthread_mutex_unlock(*m); }
/* Holds the device lock until the function returns. */
#define LOCKED pthread_mutex_t *held __attribute__((cleanup(unlock_it))) = &lock; pthread_mutex_lock(held)

static int fail(unsigned code)
{
    last_error = 0x80000000u | code;
    return 0;
}

/* The open handle of this id and kind, or NULL with an invalid-handle error. */
static handle *get(int id, int kind)
{
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (id && handles[i].id == id && handles[i].kind == kind && !handles[i].stop)
        {
            return &handles[i];
        }
    }
    fail(ERR_INVALID_HANDLE);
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

static BOOL close_handle(handle *h)
{
    stop_thread(h);
    if (h->file)
    {
        fclose(h->file);
    }
    memset(h, 0, sizeof *h);
    return 1;
}

static BOOL close_id(int id, int kind)
{
    LOCKED;
    handle *h = get(id, kind);
    return h && close_handle(h);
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
    handle *h = get(id, LOGIN);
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
        if (handles[i].id && !handles[i].stop) /* one that is stopping is being closed already */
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
    return close_id(login, LOGIN);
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
    return close_id(search, SEARCH);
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

static time_t seconds(const NET_TIME *t)
{
    struct tm tm = { t->second, t->minute, t->hour, t->day, t->month - 1, t->year - 1900 };
    return timegm(&tm);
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
    if (!check_time_config(login, command, channel, size))
    {
        return 0;
    }
    dev.clock_offset = seconds(in) - time(NULL);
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
    memset(name, 0, size);
    memcpy(name, start, end - start);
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

/* One frame's data: its number, the channel, then bytes made from both. */
static void make_block(unsigned char *block, int channel, unsigned frame)
{
    memcpy(block, &frame, 4);
    block[4] = channel;
    for (int i = 5; i < BLOCK; i++)
    {
        block[i] = channel * 16 + frame + i;
    }
}

static void *stream(void *arg)
{
    handle *h = arg;
    for (unsigned frame = 0; !h->stop; frame++)
    {
        unsigned char block[BLOCK];
        make_block(block, h->channel, frame);
        pthread_mutex_lock(&lock);
        if (h->file)
        {
            fwrite(block, 1, BLOCK, h->file);
        }
        fRealDataCallBack cb = (fRealDataCallBack)h->cb;
        void *user = h->user;
        pthread_mutex_unlock(&lock);
        if (cb)
        {
            cb(h->id, 0, block, BLOCK, user);
        }
        nap(h, 1000 / FPS);
    }
    return NULL;
}

int CLIENT_RealPlayEx(int login, int channel, void *window, int type)
{
    LOCKED;
    handle *h;
    if (!find_login(login))
    {
        return 0;
    }
    if (channel < 0 || channel >= CHANNELS)
    {
        return fail(5);
    }
    if (!(h = open_handle(REALPLAY)))
    {
        return 0;
    }
    h->channel = channel;
    start_thread(h, stream);
    return h->id;
}

BOOL CLIENT_StopRealPlayEx(int play)
{
    return close_id(play, REALPLAY);
}

BOOL CLIENT_SetRealDataCallBack(int play, fRealDataCallBack cb, void *user)
{
    LOCKED;
    handle *h = get(play, REALPLAY);
    return h && (h->cb = (void *)cb, h->user = user, 1);
}

BOOL CLIENT_SaveRealData(int play, const char *path)
{
    LOCKED;
    handle *h = get(play, REALPLAY);
    if (h && h->file)
    {
        fclose(h->file);
    }
    return h && ((h->file = fopen(path, "wb")) || fail(ERR_ILLEGAL_PARAM));
}

BOOL CLIENT_StopSaveRealData(int play)
{
    LOCKED;
    handle *h = get(play, REALPLAY);
    if (h && h->file)
    {
        fclose(h->file);
        h->file = NULL;
    }
    return h != NULL;
}

/* Record r of the fixed set: channel r / 9, three days of November 2026, three one-hour files a day. */
static NET_RECORDFILE_INFO record(int r)
{
    static const unsigned days[] = { 2, 9, 23 }, hours[] = { 8, 9, 13 };
    unsigned ch = r / 9, day = days[r / 3 % 3], hour = hours[r % 3];
    NET_RECORDFILE_INFO info = { ch, "", 8 + ch + hour % 4, { 2026, 11, day, hour }, { 2026, 11, day, hour + 1 } };
    snprintf(info.filename, sizeof info.filename, "/2026-11-%02u/ch%u/%02u.00.00-%02u.00.00.dav", day, ch, hour, hour + 1);
    return info;
}

static int in_range(const NET_RECORDFILE_INFO *info, int channel, time_t from, time_t to)
{
    return (int)info->ch == channel && seconds(&info->start) < to && seconds(&info->end) > from;
}

/* Writes the channel's records that overlap start to end, at most max of them; returns how many. */
static int find_records(int channel, NET_TIME *start, NET_TIME *end, NET_RECORDFILE_INFO *files, int max)
{
    int count = 0;
    for (int r = 0; r < RECORDS && count < max; r++)
    {
        NET_RECORDFILE_INFO info = record(r);
        if (in_range(&info, channel, seconds(start), seconds(end)))
        {
            files[count++] = info;
        }
    }
    return count;
}

int CLIENT_FindFile(int login, int channel, int type, char *cardId, NET_TIME *start, NET_TIME *end, BOOL byTime, int waitTime)
{
    LOCKED;
    handle *h;
    if (!find_login(login) || !(h = open_handle(FIND)))
    {
        return 0;
    }
    h->channel = channel;
    h->from = seconds(start);
    h->to = seconds(end);
    return h->id;
}

int CLIENT_FindNextFile(int find, NET_RECORDFILE_INFO *info)
{
    LOCKED;
    handle *h = get(find, FIND);
    if (!h)
    {
        return -1;
    }
    while (h->pos < RECORDS)
    {
        *info = record(h->pos++);
        if (in_range(info, h->channel, h->from, h->to))
        {
            return 1;
        }
    }
    return 0;
}

BOOL CLIENT_FindClose(int find)
{
    return close_id(find, FIND);
}

BOOL CLIENT_QueryRecordFile(int login, int channel, int type, NET_TIME *start, NET_TIME *end, char *cardId, NET_RECORDFILE_INFO *files, int maxLen, int *count, int waitTime, BOOL byTime)
{
    LOCKED;
    if (!find_login(login))
    {
        return 0;
    }
    if (maxLen < (int)sizeof *files)
    {
        return fail(ERR_ILLEGAL_PARAM);
    }
    *count = find_records(channel, start, end, files, maxLen / (int)sizeof *files);
    return 1;
}

BOOL CLIENT_QueryRecordStatus(int login, int channel, int type, NET_TIME *month, char *cardId, NET_RECORD_STATUS *status, int waitTime)
{
    LOCKED;
    if (!find_login(login))
    {
        return 0;
    }
    memset(status, 0, sizeof *status);
    for (int r = 0; r < RECORDS; r++)
    {
        NET_RECORDFILE_INFO info = record(r);
        if ((int)info.ch == channel && info.start.year == month->year && info.start.month == month->month)
        {
            status->flag[info.start.day - 1] = 1;
        }
    }
    return 1;
}

static void report_download(handle *h, unsigned total, unsigned done, int index)
{
    if (h->by_time)
    {
        ((fTimeDownLoadPosCallBack)h->cb)(h->id, total, done, index, h->files[index], h->user);
    }
    else if (h->cb)
    {
        ((fDownLoadPosCallBack)h->cb)(h->id, total, done, h->user);
    }
}

/* Writes each file's bytes, made from its channel and start time, a KB at a time. */
static void *download(void *arg)
{
    handle *h = arg;
    unsigned total = 0, done = 0;
    unsigned char data[1024];
    for (int i = 0; i < h->count; i++)
    {
        total += h->files[i].size;
    }
    for (int i = 0; i < h->count && !h->stop; i++)
    {
        NET_RECORDFILE_INFO *f = &h->files[i];
        for (unsigned kb = 0; kb < f->size && !h->stop; kb++)
        {
            for (int b = 0; b < 1024; b++)
            {
                data[b] = f->ch * 31 + f->start.day * 7 + f->start.hour * 3 + kb + b;
            }
            fwrite(data, 1, sizeof data, h->file);
            report_download(h, total, ++done, i);
            nap(h, 2);
        }
    }
    fclose(h->file);
    h->file = NULL;
    if (!h->stop)
    {
        report_download(h, total, (unsigned)-1, h->count ? h->count - 1 : 0);
    }
    return NULL;
}

static handle *open_download(int login, const char *path, void *cb, void *user)
{
    handle *h;
    if (!find_login(login) || !(h = open_handle(DOWNLOAD)))
    {
        return NULL;
    }
    if (!(h->file = fopen(path, "wb")))
    {
        close_handle(h);
        fail(ERR_ILLEGAL_PARAM);
        return NULL;
    }
    h->cb = cb;
    h->user = user;
    return h;
}

int CLIENT_DownloadByRecordFile(int login, NET_RECORDFILE_INFO *info, const char *path, fDownLoadPosCallBack cb, void *user)
{
    LOCKED;
    handle *h = open_download(login, path, (void *)cb, user);
    if (!h)
    {
        return 0;
    }
    h->files[h->count++] = *info;
    start_thread(h, download);
    return h->id;
}

int CLIENT_DownloadByTime(int login, int channel, int type, NET_TIME *start, NET_TIME *end, const char *path, fTimeDownLoadPosCallBack cb, void *user)
{
    LOCKED;
    handle *h;
    if (!cb)
    {
        return fail(ERR_ILLEGAL_PARAM);
    }
    if (!(h = open_download(login, path, (void *)cb, user)))
    {
        return 0;
    }
    h->by_time = 1;
    h->count = find_records(channel, start, end, h->files, RECORDS);
    start_thread(h, download);
    return h->id;
}

BOOL CLIENT_StopDownload(int download)
{
    return close_id(download, DOWNLOAD);
}

/* Hands on the frame at the position and the position, then moves it; a step forces one frame. */
static void play_frame(handle *h, int step)
{
    unsigned char block[BLOCK];
    pthread_mutex_lock(&lock);
    long long pos = h->pos;
    int go = (step || (!h->paused && !h->stepping)) && pos >= 0 && pos < h->total;
    h->pos += go ? (h->backward ? -1 : 1) : 0;
    pthread_mutex_unlock(&lock);
    if (go)
    {
        make_block(block, h->channel, pos);
        ((fRealDataCallBack)h->cb)(h->id, 0, block, BLOCK, h->user);
        ((fDownLoadPosCallBack)h->pos_cb)(h->id, h->total, pos, h->pos_user);
    }
}

static void *play(void *arg)
{
    handle *h = arg;
    while (!h->stop)
    {
        pthread_mutex_lock(&h->cb_lock);
        play_frame(h, 0);
        pthread_mutex_unlock(&h->cb_lock);
        nap(h, 1000 / h->rate);
    }
    return NULL;
}

/* Waits for a frame being handed on to finish, so that a change holds from the next frame;
   then hands on one frame when step is set. Called with the device lock held. */
static BOOL settle(handle *h, int step)
{
    pthread_mutex_unlock(&lock);
    pthread_mutex_lock(&h->cb_lock);
    if (step)
    {
        play_frame(h, 1);
    }
    pthread_mutex_unlock(&h->cb_lock);
    pthread_mutex_lock(&lock);
    return 1;
}

static int open_playback(int login, int channel, time_t from, time_t to, void *posCb, void *posUser, void *dataCb, void *dataUser)
{
    handle *h;
    if (!find_login(login))
    {
        return 0;
    }
    if (channel < 0 || channel >= CHANNELS || to <= from || !posCb || !dataCb)
    {
        return fail(ERR_ILLEGAL_PARAM);
    }
    if (!(h = open_handle(PLAYBACK)))
    {
        return 0;
    }
    h->channel = channel;
    h->total = (to - from) * FPS;
    h->rate = FPS;
    h->cb = dataCb;
    h->user = dataUser;
    h->pos_cb = posCb;
    h->pos_user = posUser;
    start_thread(h, play);
    return h->id;
}

int CLIENT_PlayBackByRecordFileEx(int login, NET_RECORDFILE_INFO *info, void *window, fDownLoadPosCallBack posCb, void *posUser, fRealDataCallBack dataCb, void *dataUser)
{
    LOCKED;
    return open_playback(login, info->ch, seconds(&info->start), seconds(&info->end), (void *)posCb, posUser, (void *)dataCb, dataUser);
}

int CLIENT_PlayBackByTimeEx(int login, int channel, NET_TIME *start, NET_TIME *end, void *window, fDownLoadPosCallBack posCb, void *posUser, fRealDataCallBack dataCb, void *dataUser)
{
    LOCKED;
    return open_playback(login, channel, seconds(start), seconds(end), (void *)posCb, posUser, (void *)dataCb, dataUser);
}

BOOL CLIENT_StopPlayBack(int play)
{
    return close_id(play, PLAYBACK);
}

/* offsetTime is in seconds from the start; the position counts frames. */
BOOL CLIENT_SeekPlayBack(int play, unsigned offsetTime, unsigned offsetByte)
{
    LOCKED;
    handle *h = get(play, PLAYBACK);
    if (h && (long long)offsetTime * FPS >= h->total)
    {
        return fail(ERR_ILLEGAL_PARAM);
    }
    return h && (h->pos = (long long)offsetTime * FPS, settle(h, 0));
}

BOOL CLIENT_PlayBackControlDirection(int play, int backward)
{
    LOCKED;
    handle *h = get(play, PLAYBACK);
    return h && (h->backward = backward, settle(h, 0));
}

BOOL CLIENT_PausePlayBack(int play, int pause)
{
    LOCKED;
    handle *h = get(play, PLAYBACK);
    return h && (h->paused = pause, settle(h, 0));
}

BOOL CLIENT_StepPlayBack(int play, int stop)
{
    LOCKED;
    handle *h = get(play, PLAYBACK);
    return h && (h->stepping = !stop, settle(h, !stop));
}

static BOOL set_rate(handle *h, int rate)
{
    return !h ? 0 : rate < 1 || rate > 100 ? fail(127) : (h->rate = rate, 1);
}

BOOL CLIENT_SetFramePlayBack(int play, int rate)
{
    LOCKED;
    return set_rate(get(play, PLAYBACK), rate);
}

BOOL CLIENT_FastPlayBack(int play)
{
    LOCKED;
    handle *h = get(play, PLAYBACK);
    return set_rate(h, h ? h->rate * 2 : 0);
}

BOOL CLIENT_SlowPlayBack(int play)
{
    LOCKED;
    handle *h = get(play, PLAYBACK);
    return set_rate(h, h ? h->rate / 2 : 0);
}

BOOL CLIENT_NormalPlayBack(int play)
{
    LOCKED;
    return set_rate(get(play, PLAYBACK), FPS);
}

BOOL CLIENT_GetFramePlayBack(int play, int *fileRate, int *playRate)
{
    LOCKED;
    handle *h = get(play, PLAYBACK);
    return h && (*fileRate = FPS, *playRate = h->rate, 1);
}

void CLIENT_SetDVRMessCallBack(fMessCallBack cb, void *user)
{
    LOCKED;
    message_cb = cb;
    message_user = user;
}

/* Sends the motion alarm (0x2102), one byte per channel, until the listen stops. */
static void *listen_alarms(void *arg)
{
    handle *h = arg;
    while (!h->stop)
    {
        char motion[CHANNELS];
        pthread_mutex_lock(&lock);
        memcpy(motion, dev.moving, CHANNELS);
        fMessCallBack cb = message_cb;
        void *user = message_user;
        pthread_mutex_unlock(&lock);
        if (cb)
        {
            cb(0x2102, h->id, motion, CHANNELS, h->ip, h->port, user);
        }
        nap(h, 100);
    }
    return NULL;
}

/* A login's thread is its listen; stopping it also joins StartLogin's finished report. */
BOOL CLIENT_StopListen(int login)
{
    LOCKED;
    handle *h = find_login(login);
    return h && (stop_thread(h), h->stop = 0, 1);
}

BOOL CLIENT_StartListenEx(int login)
{
    LOCKED;
    handle *h = find_login(login);
    return h && (stop_thread(h), h->stop = 0, start_thread(h, listen_alarms), 1);
}

/* Commands 0 to 9 move the head or the lens; the channel shows motion while one runs. */
BOOL CLIENT_DHPTZControlEx(int login, int channel, int command, int param1, int param2, int param3, BOOL stop)
{
    LOCKED;
    if (!find_login(login))
    {
        return 0;
    }
    return channel < 0 || channel >= CHANNELS || command < 0 || command > 9 ? fail(ERR_ILLEGAL_PARAM) : (dev.moving[channel] = !stop, 1);
}
