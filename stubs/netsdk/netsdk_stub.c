/*
 * STAND-IN for the recorder maker's native NetSdk library, which cannot be had here.
 *
 * It is not the real SDK and talks to no device: it simulates one recorder behind every address,
 * so that VideoConnect can log in, probe channels, list record days, read a day's record map,
 * open live view and playback (nothing is drawn) and download records under Mono on Linux.
 * VideoConnect.XmSdk.dll.config maps "NetSdk.dll" to this library (libnetsdk_stub.so), which the
 * build of VideoConnect.XmSdk compiles with gcc.
 *
 * The exported functions take the arguments that NetSdkNative.cs declares and read and write the
 * buffers at the offsets that XmDeviceClient.cs uses. Error codes are the ones XmErrorMap.cs maps.
 *
 * Environment:
 *   VC_STUB_USER      user name the recorder accepts (default "admin")
 *   VC_STUB_PASSWORD  its password (default empty)
 *   VC_STUB_CHANNELS  channel count, 1 to 64 (default 4)
 *   VC_STUB_SPEED     recorded seconds a download streams per real second (default 120)
 *
 * Records are worked out from the date, the minute and the channel alone, so every call gives the
 * same answer: about one day in seven has no records; a channel records regularly from the
 * morning to the evening, except some days when it stays idle or breaks off for half an hour in
 * the afternoon; a few motion minutes come every 45 minutes round the clock; one four-minute
 * alarm falls around midday.
 *
 * A download streams frames in the recorder's own format (see XmStreamReader.cs): per recorded
 * second one key frame (16-byte header, codec H.264, 64x64, 8 fps, its time to the second), seven
 * delta frames (8-byte headers) and one audio block, which readers skip. The payloads are real
 * H.264 from h264_frames.h. Data and position go through the caller's callbacks from a thread of
 * this library; a position of -1 marks the end.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#include "h264_frames.h"

#define EXPORT __attribute__((visibility("default")))

/* Error codes, the same values as in XmErrorMap.cs. */
#define ERR_ILLEGAL_PARAM -102
#define ERR_INVALID_HANDLE -103
#define ERR_NOT_INITIALIZED -101
#define ERR_WRONG_PASSWORD -301
#define ERR_NO_SUCH_USER -302
#define ERR_NOT_LOGGED_IN -306
#define ERR_NO_FILES -501

/* Nibble bits of a day map, the same as in RecordMapDecoder.cs. */
#define REC_REGULAR 0x1
#define REC_ALARM 0x2
#define REC_MOTION 0x4

#define MAX_CHANNELS 64
#define MAX_HANDLES 1024
#define MINUTES_PER_DAY 1440

/* Playback control actions, the same as in NetSdkNative.cs. */
#define PLAY_PAUSE 0
#define PLAY_CONTINUE 1
#define PLAY_SPEED 2

typedef void (*disconnect_cb)(int login_id, const char *address, int port, void *user);
typedef void (*pos_cb)(int handle, int total, int done, int user);
typedef int (*data_cb)(int handle, int data_type, const unsigned char *buffer, int size, int user);

enum handle_kind { H_FREE = 0, H_LIVE, H_PLAYBACK, H_DOWNLOAD };

struct download {
    pthread_t thread;
    volatile int stop;
    volatile int ended;
    int channel;
    int64_t from;
    int64_t to;
    int total;
    volatile int done;
    int detached;
    pos_cb pos;
    data_cb data;
    int user;
    int handle;
};

struct handle {
    enum handle_kind kind;
    int login;
    struct download *download;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int initialized;
static volatile int last_error;
static int next_login = 1;
static unsigned char logins[MAX_HANDLES];
static struct handle handles[MAX_HANDLES];

static int fail(int code)
{
    last_error = code;
    return 0;
}

static int channel_count(void)
{
    const char *text = getenv("VC_STUB_CHANNELS");
    int count = text != NULL ? atoi(text) : 4;
    return count >= 1 && count <= MAX_CHANNELS ? count : 4;
}

static const char *env_or(const char *name, const char *fallback)
{
    const char *value = getenv(name);
    return value != NULL ? value : fallback;
}

static int logged_in(int login_id)
{
    return login_id > 0 && login_id < MAX_HANDLES && logins[login_id];
}

static int32_t read_int(const void *buffer, int offset)
{
    int32_t value;
    memcpy(&value, (const unsigned char *)buffer + offset, 4);
    return value;
}

static void write_int(void *buffer, int offset, int32_t value)
{
    memcpy((unsigned char *)buffer + offset, &value, 4);
}

static long pmod(long value, long modulus)
{
    long r = value % modulus;
    return r < 0 ? r + modulus : r;
}

/* Days since 1970-01-01 of a civil date (proleptic Gregorian). */
static long days_from_civil(long y, long m, long d)
{
    y -= m <= 2;
    long era = (y >= 0 ? y : y - 399) / 400;
    long yoe = y - era * 400;
    long doy = (153 * (m + (m > 2 ? -3 : 9)) + 2) / 5 + d - 1;
    long doe = yoe * 365 + yoe / 4 - yoe / 100 + doy;
    return era * 146097 + doe - 719468;
}

static void civil_from_days(long z, int *y, int *m, int *d)
{
    z += 719468;
    long era = (z >= 0 ? z : z - 146096) / 146097;
    long doe = z - era * 146097;
    long yoe = (doe - doe / 1460 + doe / 36524 - doe / 146096) / 365;
    long doy = doe - (365 * yoe + yoe / 4 - yoe / 100);
    long mp = (5 * doy + 2) / 153;
    *d = (int)(doy - (153 * mp + 2) / 5 + 1);
    *m = (int)(mp < 10 ? mp + 3 : mp - 9);
    *y = (int)(yoe + era * 400 + (*m <= 2));
}

static int days_in_month(int y, int m)
{
    return (int)(days_from_civil(m == 12 ? y + 1 : y, m == 12 ? 1 : m + 1, 1) - days_from_civil(y, m, 1));
}

/* The record rule: the nibble of one minute of one channel on day number dn. */
static int minute_record(long dn, int channel, int minute)
{
    if (pmod(dn * 5 + 3, 7) == 0) return 0;                        /* a day without records */
    if (pmod(dn + channel, 9) == 4) return 0;                      /* the channel idles that day */
    int alarm = 12 * 60 + (int)pmod(dn * 17 + channel * 23, 240);
    if (minute >= alarm && minute < alarm + 4) return REC_ALARM | REC_REGULAR;
    int start = 7 * 60 + (int)pmod(dn * 13 + channel * 29, 120);
    int stop = 20 * 60 + (int)pmod(dn * 7 + channel * 11, 150);
    int regular = minute >= start && minute < stop;
    if (regular && pmod(dn + channel, 4) == 1 && minute >= 15 * 60 && minute < 15 * 60 + 30) regular = 0;
    int motion = pmod(minute + channel * 7 + dn, 45) < 3;
    return (regular ? REC_REGULAR : 0) | (motion ? REC_MOTION : 0);
}

static int day_has_records(long dn, int channel)
{
    for (int minute = 0; minute < MINUTES_PER_DAY; minute++)
        if (minute_record(dn, channel, minute)) return 1;
    return 0;
}

/* Seconds since 1970 of the 24-byte time (six ints) at offset. */
static int64_t read_time(const void *buffer, int offset)
{
    long dn = days_from_civil(read_int(buffer, offset), read_int(buffer, offset + 4), read_int(buffer, offset + 8));
    return (int64_t)dn * 86400 + read_int(buffer, offset + 12) * 3600 + read_int(buffer, offset + 16) * 60
        + read_int(buffer, offset + 20);
}

static int second_recorded(int64_t t, int channel)
{
    long dn = (long)(t >= 0 ? t / 86400 : (t - 86399) / 86400);
    return minute_record(dn, channel, (int)((t - (int64_t)dn * 86400) / 60)) != 0;
}

static int alloc_handle(enum handle_kind kind, int login)
{
    for (int i = 1; i < MAX_HANDLES; i++)
    {
        if (handles[i].kind != H_FREE) continue;
        handles[i].kind = kind;
        handles[i].login = login;
        handles[i].download = NULL;
        return i;
    }
    return fail(ERR_ILLEGAL_PARAM);
}

static int valid_handle(int handle, enum handle_kind kind)
{
    if (handle <= 0 || handle >= MAX_HANDLES || handles[handle].kind != kind) return 0;
    return 1;
}

EXPORT int H264_DVR_Init(disconnect_cb disconnect, void *user)
{
    /* The stand-in never loses a device, so the disconnect callback is kept by no one. */
    (void)disconnect;
    (void)user;
    pthread_mutex_lock(&lock);
    initialized = 1;
    pthread_mutex_unlock(&lock);
    return 1;
}

EXPORT int H264_DVR_GetLastError(void)
{
    return last_error;
}

/* Device info layout: software version at 0, channel count at 288, extra channels at 312,
 * digital channels at 324, serial number at 336, model at 424. */
EXPORT int H264_DVR_Login(const char *host, unsigned short port, const char *user, const char *password,
    void *device_info, int *error, int socket_type)
{
    (void)host;
    (void)port;
    (void)socket_type;
    *error = 0;
    if (!initialized)
    {
        *error = ERR_NOT_INITIALIZED;
        return fail(ERR_NOT_INITIALIZED);
    }
    if (strcmp(user, env_or("VC_STUB_USER", "admin")) != 0)
    {
        *error = ERR_NO_SUCH_USER;
        return fail(ERR_NO_SUCH_USER);
    }
    if (strcmp(password, env_or("VC_STUB_PASSWORD", "")) != 0)
    {
        *error = ERR_WRONG_PASSWORD;
        return fail(ERR_WRONG_PASSWORD);
    }
    pthread_mutex_lock(&lock);
    int id = 0;
    for (int i = 0; i < MAX_HANDLES - 1 && id == 0; i++)
    {
        int candidate = (next_login + i - 1) % (MAX_HANDLES - 1) + 1;
        if (!logins[candidate]) id = candidate;
    }
    if (id != 0)
    {
        logins[id] = 1;
        next_login = id % (MAX_HANDLES - 1) + 1;
    }
    pthread_mutex_unlock(&lock);
    if (id == 0)
    {
        *error = ERR_ILLEGAL_PARAM;
        return fail(ERR_ILLEGAL_PARAM);
    }
    unsigned char *info = device_info;
    strncpy((char *)info, "STAND-IN 1.0", 63);
    write_int(info, 288, channel_count());
    write_int(info, 312, 0);
    write_int(info, 324, 0);
    strncpy((char *)info + 336, "STANDIN0001", 63);
    strncpy((char *)info + 424, "STAND-IN", 15);
    return id;
}

EXPORT int H264_DVR_Logout(int login_id)
{
    pthread_mutex_lock(&lock);
    int ok = logged_in(login_id);
    if (ok) logins[login_id] = 0;
    pthread_mutex_unlock(&lock);
    return ok ? 1 : fail(ERR_NOT_LOGGED_IN);
}

/* Client info layout: channel at 0, stream kind at 4, window at 16. No picture is drawn. */
EXPORT int H264_DVR_RealPlay(int login_id, const void *client_info)
{
    int channel = read_int(client_info, 0);
    int kind = read_int(client_info, 4);
    pthread_mutex_lock(&lock);
    int handle;
    if (!logged_in(login_id)) handle = fail(ERR_NOT_LOGGED_IN);
    else if (channel < 0 || channel >= channel_count() || kind < 0 || kind > 1) handle = fail(ERR_ILLEGAL_PARAM);
    else handle = alloc_handle(H_LIVE, login_id);
    pthread_mutex_unlock(&lock);
    return handle;
}

EXPORT int H264_DVR_StopRealPlay(int handle, void *hwnd)
{
    (void)hwnd;
    pthread_mutex_lock(&lock);
    int ok = valid_handle(handle, H_LIVE);
    if (ok) handles[handle].kind = H_FREE;
    pthread_mutex_unlock(&lock);
    return ok ? 1 : fail(ERR_INVALID_HANDLE);
}

/* Query: year at 0, month at 4. Result: bit (day - 1) of the int at 0 marks a day with records. */
EXPORT int H264_DVR_SearchCalendar(int login_id, const void *query, void *result, int wait_ms)
{
    (void)wait_ms;
    if (!logged_in(login_id)) return fail(ERR_NOT_LOGGED_IN);
    int year = read_int(query, 0);
    int month = read_int(query, 4);
    if (month < 1 || month > 12) return fail(ERR_ILLEGAL_PARAM);
    int channels = channel_count();
    uint32_t mask = 0;
    for (int day = 1; day <= days_in_month(year, month); day++)
    {
        long dn = days_from_civil(year, month, day);
        for (int channel = 0; channel < channels; channel++)
        {
            if (!day_has_records(dn, channel)) continue;
            mask |= 1u << (day - 1);
            break;
        }
    }
    if (mask == 0) return fail(ERR_NO_FILES);
    write_int(result, 0, (int32_t)mask);
    return 1;
}

/* Query: channel mask high word at 0 and low word at 4, start time (year, month, day, ...) at 12.
 * Result: count at 0, then per channel an int channel and a 720-byte map, two minutes a byte. */
EXPORT int H264_DVR_FindFileByTime(int login_id, const void *query, void *result, int wait_ms)
{
    (void)wait_ms;
    if (!logged_in(login_id)) return fail(ERR_NOT_LOGGED_IN);
    uint32_t high = (uint32_t)read_int(query, 0);
    uint32_t low = (uint32_t)read_int(query, 4);
    long dn = days_from_civil(read_int(query, 12), read_int(query, 16), read_int(query, 20));
    int channels = channel_count();
    int count = 0;
    int any = 0;
    unsigned char *out = result;
    for (int channel = 0; channel < channels; channel++)
    {
        uint32_t word = channel < 32 ? low : high;
        if (!(word & (1u << (channel % 32)))) continue;
        unsigned char *entry = out + 4 + count * 724;
        write_int(entry, 0, channel);
        for (int i = 0; i < MINUTES_PER_DAY / 2; i++)
        {
            int first = minute_record(dn, channel, 2 * i);
            int second = minute_record(dn, channel, 2 * i + 1);
            entry[4 + i] = (unsigned char)(first | second << 4);
            any |= first | second;
        }
        count++;
    }
    if (!any) return fail(ERR_NO_FILES);
    write_int(out, 0, count);
    return count;
}

/* Find info layout: channel at 0, start time at 8, end time at 32 (six ints each). */
static int read_find_info(const void *find_info, int *channel, int64_t *from, int64_t *to)
{
    *channel = read_int(find_info, 0);
    *from = read_time(find_info, 8);
    *to = read_time(find_info, 32);
    if (*channel < 0 || *channel >= channel_count() || *to < *from) return 0;
    return 1;
}

static int count_recorded(int channel, int64_t from, int64_t to)
{
    int count = 0;
    for (int64_t t = from; t <= to; t++)
        if (second_recorded(t, channel)) count++;
    return count;
}

EXPORT int H264_DVR_PlayBackByTime_V2(int login_id, const void *find_info, void *data, int data_user,
    void *pos, int pos_user)
{
    /* Nothing is drawn and no frames are handed out, so the callbacks are not called. */
    (void)data;
    (void)data_user;
    (void)pos;
    (void)pos_user;
    int channel;
    int64_t from;
    int64_t to;
    if (!logged_in(login_id)) return fail(ERR_NOT_LOGGED_IN);
    if (!read_find_info(find_info, &channel, &from, &to)) return fail(ERR_ILLEGAL_PARAM);
    if (count_recorded(channel, from, to) == 0) return fail(ERR_NO_FILES);
    pthread_mutex_lock(&lock);
    int handle = alloc_handle(H_PLAYBACK, login_id);
    pthread_mutex_unlock(&lock);
    return handle;
}

EXPORT int H264_DVR_PlayBackControl(int handle, int action, int value)
{
    pthread_mutex_lock(&lock);
    int ok = valid_handle(handle, H_PLAYBACK);
    pthread_mutex_unlock(&lock);
    if (!ok) return fail(ERR_INVALID_HANDLE);
    if (action == PLAY_PAUSE || action == PLAY_CONTINUE) return 1;
    if (action == PLAY_SPEED && value >= -1 && value <= 4) return 1;
    return fail(ERR_ILLEGAL_PARAM);
}

EXPORT int H264_DVR_StopPlayBack(int handle)
{
    pthread_mutex_lock(&lock);
    int ok = valid_handle(handle, H_PLAYBACK);
    if (ok) handles[handle].kind = H_FREE;
    pthread_mutex_unlock(&lock);
    return ok ? 1 : fail(ERR_INVALID_HANDLE);
}

static void put_u32(unsigned char *at, uint32_t value)
{
    at[0] = (unsigned char)value;
    at[1] = (unsigned char)(value >> 8);
    at[2] = (unsigned char)(value >> 16);
    at[3] = (unsigned char)(value >> 24);
}

/* One recorded second at t: a key frame, the delta frames and an audio block. */
static int build_second(unsigned char *out, int64_t t)
{
    long dn = (long)(t / 86400);
    int second_of_day = (int)(t - (int64_t)dn * 86400);
    int y, m, d;
    civil_from_days(dn, &y, &m, &d);
    uint32_t stamp = (uint32_t)(second_of_day % 60) | (uint32_t)(second_of_day / 60 % 60) << 6
        | (uint32_t)(second_of_day / 3600) << 12 | (uint32_t)d << 17 | (uint32_t)m << 22 | (uint32_t)(y - 2000) << 26;
    int n = 0;
    unsigned char *key = out;
    key[0] = 0; key[1] = 0; key[2] = 1; key[3] = 0xFC;
    key[4] = (unsigned char)(0x2 | ((STUB_WIDTH / 8) >> 8) << 4);
    key[5] = STUB_FPS;
    key[6] = (unsigned char)((STUB_WIDTH / 8) & 0xFF);
    key[7] = STUB_HEIGHT / 8;
    put_u32(key + 8, stamp);
    put_u32(key + 12, sizeof(KeyFrame));
    memcpy(key + 16, KeyFrame, sizeof(KeyFrame));
    n = 16 + (int)sizeof(KeyFrame);
    for (int i = 0; i < STUB_DELTA_COUNT; i++)
    {
        unsigned char *delta = out + n;
        delta[0] = 0; delta[1] = 0; delta[2] = 1; delta[3] = 0xFD;
        put_u32(delta + 4, DeltaSizes[i]);
        memcpy(delta + 8, DeltaFrames[i], DeltaSizes[i]);
        n += 8 + (int)DeltaSizes[i];
    }
    /* 8000 Hz G.711 A-law silence for one eighth of a second. */
    unsigned char *audio = out + n;
    audio[0] = 0; audio[1] = 0; audio[2] = 1; audio[3] = 0xFA;
    audio[4] = 0x0E; audio[5] = 0x02; audio[6] = 0xE8; audio[7] = 0x03;
    memset(audio + 8, 0xD5, 1000);
    n += 8 + 1000;
    return n;
}

static void *download_thread(void *arg)
{
    struct download *dl = arg;
    const char *speed_text = getenv("VC_STUB_SPEED");
    int speed = speed_text != NULL ? atoi(speed_text) : 120;
    if (speed <= 0) speed = 120;
    long nanoseconds = 1000000000L / speed;
    struct timespec pause = { nanoseconds / 1000000000L, nanoseconds % 1000000000L };
    /* The P pictures together take far less than the 4096 bytes allowed for them. */
    unsigned char *buffer = malloc(16 + sizeof(KeyFrame) + STUB_DELTA_COUNT * 8 + 4096 + 8 + 1000);
    for (int64_t t = dl->from; t <= dl->to && !dl->stop; t++)
    {
        if (!second_recorded(t, dl->channel)) continue;
        int n = build_second(buffer, t);
        dl->data(dl->handle, 0, buffer, n, dl->user);
        dl->done++;
        if (dl->done % 8 == 0) dl->pos(dl->handle, dl->total, dl->done, dl->user);
        nanosleep(&pause, NULL);
    }
    free(buffer);
    if (!dl->stop)
    {
        dl->ended = 1;
        dl->pos(dl->handle, dl->total, -1, dl->user);
    }
    /* Stopped from its own callback, nobody joins the thread, so it frees its state itself. */
    if (dl->detached) free(dl);
    return NULL;
}

/* Streams the records of one channel between the find info's times through data and pos. The
 * stand-in writes no file, so save_dir is ignored. */
EXPORT int H264_DVR_GetFileByTime(int login_id, const void *find_info, const char *save_dir, int to_callback,
    pos_cb pos, int user, data_cb data)
{
    (void)save_dir;
    (void)to_callback;
    int channel;
    int64_t from;
    int64_t to;
    if (!logged_in(login_id)) return fail(ERR_NOT_LOGGED_IN);
    if (!read_find_info(find_info, &channel, &from, &to) || data == NULL || pos == NULL) return fail(ERR_ILLEGAL_PARAM);
    int total = count_recorded(channel, from, to);
    if (total == 0) return fail(ERR_NO_FILES);
    struct download *dl = calloc(1, sizeof(*dl));
    dl->channel = channel;
    dl->from = from;
    dl->to = to;
    dl->total = total;
    dl->pos = pos;
    dl->data = data;
    dl->user = user;
    pthread_mutex_lock(&lock);
    int handle = alloc_handle(H_DOWNLOAD, login_id);
    if (handle != 0)
    {
        dl->handle = handle;
        handles[handle].download = dl;
        if (pthread_create(&dl->thread, NULL, download_thread, dl) != 0)
        {
            handles[handle].kind = H_FREE;
            handle = fail(ERR_ILLEGAL_PARAM);
        }
    }
    pthread_mutex_unlock(&lock);
    if (handle == 0) free(dl);
    return handle;
}

/* Percent done: 100 once the end is reported, -1 for an unknown handle. */
EXPORT int H264_DVR_GetDownloadPos(int handle)
{
    pthread_mutex_lock(&lock);
    int ok = valid_handle(handle, H_DOWNLOAD);
    int percent = -1;
    if (ok)
    {
        struct download *dl = handles[handle].download;
        percent = dl->ended ? 100 : (int)((int64_t)dl->done * 100 / dl->total);
        if (percent > 99 && !dl->ended) percent = 99;
    }
    pthread_mutex_unlock(&lock);
    if (!ok) last_error = ERR_INVALID_HANDLE;
    return percent;
}

static void stop_download(struct download *dl)
{
    dl->stop = 1;
    /* Stopped from one of its own callbacks, the thread cannot be joined; it ends by itself. */
    if (pthread_equal(dl->thread, pthread_self()))
    {
        dl->detached = 1;
        pthread_detach(dl->thread);
        return;
    }
    pthread_join(dl->thread, NULL);
    free(dl);
}

EXPORT int H264_DVR_StopGetFile(int handle)
{
    pthread_mutex_lock(&lock);
    int ok = valid_handle(handle, H_DOWNLOAD);
    struct download *dl = ok ? handles[handle].download : NULL;
    if (ok) handles[handle].kind = H_FREE;
    pthread_mutex_unlock(&lock);
    if (!ok) return fail(ERR_INVALID_HANDLE);
    stop_download(dl);
    return 1;
}

EXPORT int H264_DVR_Cleanup(void)
{
    struct download *running[MAX_HANDLES];
    int count = 0;
    pthread_mutex_lock(&lock);
    for (int i = 1; i < MAX_HANDLES; i++)
    {
        if (handles[i].kind == H_DOWNLOAD) running[count++] = handles[i].download;
        handles[i].kind = H_FREE;
        logins[i] = 0;
    }
    initialized = 0;
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < count; i++) stop_download(running[i]);
    return 1;
}
