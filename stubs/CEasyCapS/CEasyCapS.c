/*
 * Stand-in for the capture card's driver library CEasyCapS (a device driver that cannot be had here).
 * It simulates one card (index 0) with one camera (index 0) in memory, with only the functions that
 * the samples call, in the signatures of 002_CxpCapDemo/src/LibScap.cs. Frames are Width x Height
 * bytes, byte (x + y + n) & 0xFF for frame number n, made by free run, software trigger or the card's
 * trigger pulses, and handed out on a thread of its own. The build compiles it into libCEasyCapS.so
 * in each output folder (Directory.Build.targets), where Mono loads it for DllImport("CEasyCapS.dll").
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <float.h>

#define EXPORT __attribute__((visibility("default")))
#define FOREVER UINT64_MAX
#define SPACE " \t\r\n"
#define VENDOR_NAME "Stand-in"
#define MODEL_NAME "Simulated camera"
#define SERIAL_NUMBER "SIM0000001"

enum { LEVEL_INTERFACE, LEVEL_DEVICE, LEVEL_CAMERA };
/* node_type_t and node_access_mode_t of LibScap.cs */
enum { T_INTEGER = 2, T_COMMAND = 4, T_FLOAT = 5, T_STRING = 6, T_ENUMERATION = 9 };
enum { ACCESS_RW = 4 };
enum {
    ERR_HANDLE = -1001, ERR_NOT_FOUND = -1002, ERR_VALUE = -1003, ERR_STATE = -1004,
    ERR_FILE = -1005, ERR_TIMEOUT = -1006, ERR_INDEX = -1007, ERR_SIZE = -1008
};

#pragma pack(push, 1)
typedef struct { int64_t i_min, i_max, i_inc, i_value; } integer_info_t;
typedef struct { double f_min, f_max, f_inc, f_value; } float_info_t;
typedef struct { uint32_t str_need_size, str_num; } enum_info_t;
typedef struct {
    int32_t node_type;
    int32_t mode_access;
    union { integer_info_t integer_info; float_info_t float_info; enum_info_t enum_info; } node_info;
    int32_t node_vb;
    uint8_t reserve[60];
} mw_node_info_t;
typedef struct {
    char DeviceID[16];
    char DeviceVendorName[32];
    char DeviceModelName[32];
    char TlType[16];
    char DeviceDisplayName[128];
    uint32_t AccessStatus;
    char DeviceUserID[16];
    char DeviceSerialNumber[16];
    char DeviceVersion[32];
    uint64_t TsFrequency;
    uint32_t DevIndex;
    int64_t MaxDevNum;
    uint8_t IsAvailable;
    uint32_t CxpLinkConfiguration;
    uint32_t CLLinkConfiguration;
    uint8_t reserve[256];
} gentl_dev_info;
#pragma pack(pop)

/* cxp_ds_info and cxp_callback_param have no StructLayout in LibScap.cs: natural alignment */
typedef struct {
    uint64_t num_announced;
    uint64_t num_queued;
    uint64_t payload_size;
    uint8_t is_grabbing;
    uint8_t defines_payloadsize;
    uint64_t announce_min;
} cxp_ds_info;
typedef struct { uint64_t i_timeout; } cxp_callback_param;

typedef void (*scap_callback)(void *p_cb_contex, void *h_buf, void *p_base, uint64_t size);

typedef struct feature {
    struct feature *next;
    char name[64];
    int type;
    int64_t i;
    double f;
    char s[256];
    const char *const *entries; /* enumeration entries, NULL-terminated */
} feature_t;

typedef struct { bool open; bool is_camera; int last_error; } scap_t;

enum { BUF_FREE, BUF_OUT, BUF_READY };
typedef struct { uint8_t *base; int state; } buf_t;

#define PENDING_MAX 1024
typedef struct {
    bool running;                /* a capture thread is there until stop joins it */
    bool stopping, paused, ended, queue_mode, with_control;
    pthread_t thread;
    scap_callback cb;
    void *ctx;
    buf_t *bufs;
    uint32_t buf_count;
    uint32_t *ready;             /* queue mode: buffers in the order they were filled */
    uint32_t ready_head, ready_len;
    int64_t width, height;
    uint8_t *ramp;
    uint64_t cap_count, delivered, frame_id;
    uint64_t pending[PENDING_MAX]; /* times (µs) at which triggered frames are ready */
    uint32_t pending_len;
    uint64_t next_free;          /* free run: time of the next frame, 0 when not in free run */
    bool pulsing;                /* the card's pulse train */
    uint64_t pulses_left, next_pulse, pulse_period;
} capture_t;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_cond;
static scap_t g_card = { false, false, 0 }, g_camera = { false, true, 0 };
static feature_t *g_features[3];
static capture_t g_cap;
static uint64_t g_cb_timeout_ms = FOREVER;
static int g_err_code;
static char g_err_text[512];

static const char *const trigger_modes[] = { "Off", "On", NULL };
static const char *const trigger_sources[] = { "Software", "LinkTrigger0", "Line0", NULL };
static const char *const exposure_modes[] = { "Timed", "TriggerWidth", NULL };
static const char *const gain_selectors[] = { "AnalogAll", NULL };
static const char *const device_trigger_modes[] = { "NULL", "Software", "Hardware", "HardwareTrigger", NULL };

static const struct {
    int level;
    const char *name;
    int type;
    const char *value;
    const char *const *entries;
} g_defaults[] = {
    { LEVEL_CAMERA, "Width", T_INTEGER, "1920", NULL },
    { LEVEL_CAMERA, "Height", T_INTEGER, "1080", NULL },
    { LEVEL_CAMERA, "TriggerMode", T_ENUMERATION, "Off", trigger_modes },
    { LEVEL_CAMERA, "TriggerSource", T_ENUMERATION, "Software", trigger_sources },
    { LEVEL_CAMERA, "ExposureTime", T_FLOAT, "10000", NULL },
    { LEVEL_CAMERA, "ExposureMode", T_ENUMERATION, "Timed", exposure_modes },
    { LEVEL_CAMERA, "GainSelector", T_ENUMERATION, "AnalogAll", gain_selectors },
    { LEVEL_CAMERA, "Gain", T_FLOAT, "1.0", NULL },
    { LEVEL_CAMERA, "DeviceVendorName", T_STRING, VENDOR_NAME, NULL },
    { LEVEL_CAMERA, "DeviceModelName", T_STRING, MODEL_NAME, NULL },
    { LEVEL_CAMERA, "DeviceSerialNumber", T_STRING, SERIAL_NUMBER, NULL },
    { LEVEL_CAMERA, "TriggerSoftware", T_COMMAND, "", NULL },
    { LEVEL_DEVICE, "DeviceTriggerMode", T_ENUMERATION, "NULL", device_trigger_modes },
    { LEVEL_DEVICE, "DeviceFramePeriod", T_FLOAT, "10000", NULL },
    { LEVEL_DEVICE, "DeviceExposureTime", T_FLOAT, "1000", NULL },
    { LEVEL_DEVICE, "DevicePulseNumber", T_INTEGER, "0", NULL },
    { LEVEL_DEVICE, "DeviceTriggerStart", T_COMMAND, "", NULL },
};

__attribute__((constructor)) static void stand_in_load(void)
{
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&g_cond, &attr);
}

static uint64_t now_us(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000000u + (uint64_t)ts.tv_nsec / 1000u;
}

/* Records an error for the handle and as the latest one; returns false. Called with g_lock held. */
static bool fail(scap_t *h, int code, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(g_err_text, sizeof g_err_text, format, args);
    va_end(args);
    g_err_code = code;
    if (h)
        h->last_error = code;
    return false;
}

/* The open handle behind p that reaches level, or NULL with an error. Called with g_lock held. */
static scap_t *reach(void *p, int level)
{
    scap_t *h = p == &g_card || p == &g_camera ? p : NULL;
    if (!h || !h->open)
        return fail(h, ERR_HANDLE, "invalid or closed handle"), NULL;
    if (level < LEVEL_INTERFACE || level > (h->is_camera ? LEVEL_CAMERA : LEVEL_DEVICE))
        return fail(h, ERR_VALUE, "level %d is not reached by this handle", level), NULL;
    return h;
}

static feature_t *find(int level, const char *name)
{
    for (feature_t *f = g_features[level]; f; f = f->next)
        if (strcmp(f->name, name) == 0)
            return f;
    return NULL;
}

static feature_t *create(int level, const char *name, int type)
{
    feature_t *f = calloc(1, sizeof *f);
    snprintf(f->name, sizeof f->name, "%s", name);
    f->type = type;
    f->next = g_features[level];
    g_features[level] = f;
    return f;
}

static bool parse_integer(const char *text, int64_t *value)
{
    char *end;
    *value = strtoll(text, &end, 10);
    return end != text && *end == '\0';
}

static bool parse_float(const char *text, double *value)
{
    char *end;
    *value = strtod(text, &end);
    return end != text && *end == '\0';
}

/* Sets a feature from text, converting to its type. */
static bool assign_text(scap_t *h, feature_t *f, const char *text)
{
    switch (f->type) {
    case T_INTEGER:
        if (!parse_integer(text, &f->i))
            return fail(h, ERR_VALUE, "%s: '%s' is not an integer", f->name, text);
        return true;
    case T_FLOAT:
        if (!parse_float(text, &f->f))
            return fail(h, ERR_VALUE, "%s: '%s' is not a number", f->name, text);
        return true;
    case T_ENUMERATION:
        for (const char *const *e = f->entries; *e; e++)
            if (strcmp(*e, text) == 0) {
                snprintf(f->s, sizeof f->s, "%s", text);
                return true;
            }
        return fail(h, ERR_VALUE, "%s: '%s' is not one of its entries", f->name, text);
    case T_STRING:
        snprintf(f->s, sizeof f->s, "%s", text);
        return true;
    default:
        return fail(h, ERR_VALUE, "%s is a command", f->name);
    }
}

static void text_of(const feature_t *f, char *text, size_t size)
{
    if (f->type == T_INTEGER)
        snprintf(text, size, "%lld", (long long)f->i);
    else if (f->type == T_FLOAT) {
        snprintf(text, size, "%.15g", f->f);
        if (strtod(text, NULL) != f->f)
            snprintf(text, size, "%.17g", f->f);
    }
    else
        snprintf(text, size, "%s", f->s);
}

static void reset_level(int level)
{
    while (g_features[level]) {
        feature_t *next = g_features[level]->next;
        free(g_features[level]);
        g_features[level] = next;
    }
    for (size_t i = 0; i < sizeof g_defaults / sizeof g_defaults[0]; i++)
        if (g_defaults[i].level == level) {
            feature_t *f = create(level, g_defaults[i].name, g_defaults[i].type);
            f->entries = g_defaults[i].entries;
            if (f->type != T_COMMAND)
                assign_text(NULL, f, g_defaults[i].value);
        }
}

static const char *enum_value(int level, const char *name)
{
    feature_t *f = find(level, name);
    return f ? f->s : "";
}

static double number_value(int level, const char *name)
{
    feature_t *f = find(level, name);
    return !f ? 0 : f->type == T_FLOAT ? f->f : (double)f->i;
}

static bool camera_triggered_by(const char *source)
{
    return strcmp(enum_value(LEVEL_CAMERA, "TriggerMode"), "On") == 0
        && strcmp(enum_value(LEVEL_CAMERA, "TriggerSource"), source) == 0;
}

static void add_pending(uint64_t ready_time)
{
    if (g_cap.pending_len < PENDING_MAX)
        g_cap.pending[g_cap.pending_len++] = ready_time;
}

static int earliest_pending(void)
{
    int best = -1;
    for (uint32_t i = 0; i < g_cap.pending_len; i++)
        if (best < 0 || g_cap.pending[i] < g_cap.pending[best])
            best = (int)i;
    return best;
}

/* Makes one frame into a free buffer and hands it on; a frame that finds none is dropped. */
static void deliver_frame(void)
{
    uint32_t i;
    if (g_cap.paused)
        return;
    for (i = 0; i < g_cap.buf_count && g_cap.bufs[i].state != BUF_FREE; i++)
        ;
    if (i == g_cap.buf_count)
        return;
    buf_t *buf = &g_cap.bufs[i];
    uint64_t n = g_cap.frame_id++, size = (uint64_t)(g_cap.width * g_cap.height);
    if (!buf->base)
        buf->base = malloc(size);
    buf->state = BUF_OUT;
    pthread_mutex_unlock(&g_lock);
    for (int64_t y = 0; y < g_cap.height; y++)
        memcpy(buf->base + y * g_cap.width, g_cap.ramp + ((y + n) & 0xFF), (size_t)g_cap.width);
    if (!g_cap.queue_mode)
        g_cap.cb(g_cap.ctx, buf, buf->base, size);
    pthread_mutex_lock(&g_lock);
    if (g_cap.queue_mode) {
        buf->state = BUF_READY;
        g_cap.ready[(g_cap.ready_head + g_cap.ready_len++) % g_cap.buf_count] = i;
        pthread_cond_broadcast(&g_cond);
    } else {
        if (!g_cap.with_control && buf->state == BUF_OUT)
            buf->state = BUF_FREE;
        if (++g_cap.delivered == g_cap.cap_count)
            g_cap.ended = true;
    }
}

static void wait_until(uint64_t time_us)
{
    if (time_us == FOREVER) {
        pthread_cond_wait(&g_cond, &g_lock);
        return;
    }
    struct timespec ts = { (time_t)(time_us / 1000000u), (long)(time_us % 1000000u) * 1000 };
    pthread_cond_timedwait(&g_cond, &g_lock, &ts);
}

static uint64_t min_time(uint64_t a, uint64_t b)
{
    return a < b ? a : b;
}

static void *capture_thread(void *unused)
{
    (void)unused;
    pthread_mutex_lock(&g_lock);
    uint64_t last_frame = now_us();
    while (!g_cap.stopping && !g_cap.ended) {
        uint64_t now = now_us();
        while (g_cap.pulsing && g_cap.next_pulse <= now) {
            if (!g_cap.paused && camera_triggered_by("LinkTrigger0"))
                add_pending(g_cap.next_pulse + (uint64_t)number_value(LEVEL_DEVICE, "DeviceExposureTime"));
            g_cap.next_pulse += g_cap.pulse_period;
            if (g_cap.pulses_left && --g_cap.pulses_left == 0)
                g_cap.pulsing = false;
        }
        if (strcmp(enum_value(LEVEL_CAMERA, "TriggerMode"), "Off") == 0) {
            uint64_t exposure = (uint64_t)number_value(LEVEL_CAMERA, "ExposureTime");
            if (!g_cap.next_free || g_cap.next_free + exposure < now)
                g_cap.next_free = now + exposure;
            else if (g_cap.next_free <= now) {
                add_pending(g_cap.next_free);
                g_cap.next_free += exposure;
            }
        } else
            g_cap.next_free = 0;

        int due = earliest_pending();
        if (due >= 0 && g_cap.pending[due] <= now) {
            g_cap.pending[due] = g_cap.pending[--g_cap.pending_len];
            deliver_frame();
            last_frame = now_us();
            continue;
        }
        uint64_t timeout = g_cb_timeout_ms == FOREVER || g_cap.queue_mode ? FOREVER : last_frame + g_cb_timeout_ms * 1000u;
        if (timeout <= now) {
            pthread_mutex_unlock(&g_lock);
            g_cap.cb(g_cap.ctx, NULL, NULL, 0);
            pthread_mutex_lock(&g_lock);
            last_frame = now_us();
            continue;
        }
        uint64_t wake = min_time(timeout, due >= 0 ? g_cap.pending[due] : FOREVER);
        if (g_cap.pulsing)
            wake = min_time(wake, g_cap.next_pulse);
        if (g_cap.next_free)
            wake = min_time(wake, g_cap.next_free);
        wait_until(wake);
    }
    pthread_cond_broadcast(&g_cond);
    pthread_mutex_unlock(&g_lock);
    return NULL;
}

static bool start(void *h_cap, bool queue_mode, scap_callback cb, void *ctx, uint32_t buf_count,
                  uint64_t cap_count, bool with_control)
{
    pthread_mutex_lock(&g_lock);
    scap_t *h = reach(h_cap, LEVEL_CAMERA);
    bool ok = h != NULL;
    if (ok && g_cap.running)
        ok = fail(h, ERR_STATE, "capture is running already");
    else if (ok && (buf_count == 0 || (!queue_mode && !cb)))
        ok = fail(h, ERR_VALUE, "no buffers or no callback");
    if (ok) {
        memset(&g_cap, 0, sizeof g_cap);
        g_cap.queue_mode = queue_mode;
        g_cap.cb = cb;
        g_cap.ctx = ctx;
        g_cap.buf_count = buf_count;
        g_cap.cap_count = cap_count;
        g_cap.with_control = with_control;
        g_cap.width = (int64_t)number_value(LEVEL_CAMERA, "Width");
        g_cap.height = (int64_t)number_value(LEVEL_CAMERA, "Height");
        g_cap.bufs = calloc(buf_count, sizeof *g_cap.bufs);
        g_cap.ready = calloc(buf_count, sizeof *g_cap.ready);
        g_cap.ramp = malloc((size_t)g_cap.width + 256);
        for (int64_t x = 0; x < g_cap.width + 256; x++)
            g_cap.ramp[x] = (uint8_t)x;
        g_cap.running = pthread_create(&g_cap.thread, NULL, capture_thread, NULL) == 0;
        ok = g_cap.running || fail(h, ERR_STATE, "no capture thread");
    }
    pthread_mutex_unlock(&g_lock);
    return ok;
}

static bool stop(void *h_cap)
{
    pthread_mutex_lock(&g_lock);
    scap_t *h = reach(h_cap, LEVEL_CAMERA);
    bool ok = h && (g_cap.running || fail(h, ERR_STATE, "capture is not running"));
    if (ok) {
        g_cap.stopping = true;
        pthread_cond_broadcast(&g_cond);
        pthread_mutex_unlock(&g_lock);
        pthread_join(g_cap.thread, NULL);
        pthread_mutex_lock(&g_lock);
        for (uint32_t i = 0; i < g_cap.buf_count; i++)
            free(g_cap.bufs[i].base);
        free(g_cap.bufs);
        free(g_cap.ready);
        free(g_cap.ramp);
        memset(&g_cap, 0, sizeof g_cap);
        pthread_cond_broadcast(&g_cond);
    }
    pthread_mutex_unlock(&g_lock);
    return ok;
}

static void close_camera(void)
{
    if (g_cap.running)
        stop(&g_camera);
    pthread_mutex_lock(&g_lock);
    g_camera.open = false;
    pthread_mutex_unlock(&g_lock);
}

/* Runs a command; the two that the samples send make frames. Called with g_lock held. */
static bool run_command(scap_t *h, int level, const char *name)
{
    feature_t *f = find(level, name);
    if (!f)
        f = create(level, name, T_COMMAND);
    else if (f->type != T_COMMAND)
        return fail(h, ERR_VALUE, "%s is not a command", name);
    uint64_t now = now_us();
    if (level == LEVEL_CAMERA && strcmp(name, "TriggerSoftware") == 0) {
        if (g_cap.running && !g_cap.paused && camera_triggered_by("Software"))
            add_pending(now + (uint64_t)number_value(LEVEL_CAMERA, "ExposureTime"));
    } else if (level == LEVEL_DEVICE && strcmp(name, "DeviceTriggerStart") == 0) {
        /* Hardware modes would wait for an edge on the card's input, which nothing drives here:
           the command stands for that edge. */
        if (strcmp(enum_value(LEVEL_DEVICE, "DeviceTriggerMode"), "NULL") != 0) {
            g_cap.pulsing = true;
            g_cap.pulses_left = (uint64_t)number_value(LEVEL_DEVICE, "DevicePulseNumber");
            g_cap.pulse_period = (uint64_t)number_value(LEVEL_DEVICE, "DeviceFramePeriod");
            if (g_cap.pulse_period == 0)
                g_cap.pulse_period = 1;
            g_cap.next_pulse = now;
        }
    }
    pthread_cond_broadcast(&g_cond);
    return true;
}

static bool set_integer(scap_t *h, int level, const char *name, int64_t value)
{
    feature_t *f = find(level, name);
    if (!f)
        f = create(level, name, T_INTEGER);
    if (f->type == T_INTEGER)
        f->i = value;
    else if (f->type == T_FLOAT)
        f->f = (double)value;
    else {
        char text[32];
        snprintf(text, sizeof text, "%lld", (long long)value);
        return assign_text(h, f, text);
    }
    return true;
}

static bool set_float(scap_t *h, int level, const char *name, double value)
{
    feature_t *f = find(level, name);
    if (!f)
        f = create(level, name, T_FLOAT);
    if (f->type == T_FLOAT)
        f->f = value;
    else if (f->type == T_INTEGER)
        f->i = (int64_t)value;
    else {
        char text[64];
        snprintf(text, sizeof text, "%.17g", value);
        return assign_text(h, f, text);
    }
    return true;
}

static bool set_string(scap_t *h, int level, const char *name, const char *value)
{
    feature_t *f = find(level, name);
    if (!f)
        f = create(level, name, T_STRING);
    return assign_text(h, f, value);
}

/* Reads a JSON string or number at *pp into out, and the white space after it; false when there is neither. */
static bool read_token(char **pp, char *out, size_t size, bool *quoted)
{
    char *p = *pp + strspn(*pp, SPACE);
    size_t n = 0;
    *quoted = *p == '"';
    if (*quoted) {
        for (p++; *p && *p != '"'; p++) {
            if (*p == '\\' && *++p != '"' && *p != '\\' && *p != '/')
                return false;
            if (n + 1 < size)
                out[n++] = *p;
        }
        if (*p++ != '"')
            return false;
    } else
        for (; *p && strchr("+-.eE0123456789", *p); p++)
            if (n + 1 < size)
                out[n++] = *p;
    out[n] = '\0';
    *pp = p + strspn(p, SPACE);
    return *quoted || n > 0;
}

/* Reads a flat JSON object of "Feature": value pairs and sets each in order. Called with g_lock held. */
static bool set_from_file(scap_t *h, int level, const char *path)
{
    static char text[65536];
    FILE *file = fopen(path, "rb");
    if (!file)
        return fail(h, ERR_FILE, "cannot read %s", path);
    text[fread(text, 1, sizeof text - 1, file)] = '\0';
    fclose(file);

    char *p = text + strspn(text, SPACE), key[64], value[256], why[512];
    bool quoted;
    if (*p++ != '{')
        return fail(h, ERR_FILE, "%s: not a JSON object", path);
    p += strspn(p, SPACE);
    if (*p == '}')
        return true;
    for (;;) {
        if (!read_token(&p, key, sizeof key, &quoted) || !quoted || *p++ != ':')
            return fail(h, ERR_FILE, "%s: \"name\": expected", path);
        if (!read_token(&p, value, sizeof value, &quoted))
            return fail(h, ERR_FILE, "%s: \"%s\" has no string or number value", path, key);
        int64_t i;
        double f;
        bool ok = quoted ? set_string(h, level, key, value)
                : parse_integer(value, &i) ? set_integer(h, level, key, i)
                : parse_float(value, &f) ? set_float(h, level, key, f)
                : fail(h, ERR_VALUE, "malformed number %s", value);
        if (!ok) {
            snprintf(why, sizeof why, "%s", g_err_text);
            return fail(h, g_err_code, "%s: \"%s\" refused: %s", path, key, why);
        }
        if (*p == '}')
            return true;
        if (*p++ != ',')
            return fail(h, ERR_FILE, "%s: ',' or '}' expected", path);
    }
}

/* ---- the exported functions ---- */

EXPORT bool scap_init(void)
{
    return true;
}

EXPORT void scap_done(void)
{
    close_camera();
    pthread_mutex_lock(&g_lock);
    g_card.open = false;
    pthread_mutex_unlock(&g_lock);
}

EXPORT void *scap_create_card(uint32_t card_index)
{
    pthread_mutex_lock(&g_lock);
    void *h = NULL;
    if (card_index != 0)
        fail(NULL, ERR_INDEX, "no card %u", card_index);
    else {
        if (!g_card.open) {
            reset_level(LEVEL_INTERFACE);
            reset_level(LEVEL_DEVICE);
            g_card.open = true;
        }
        h = &g_card;
    }
    pthread_mutex_unlock(&g_lock);
    return h;
}

EXPORT void *scap_create_by_camera(void *h_card, uint32_t camera_index)
{
    pthread_mutex_lock(&g_lock);
    void *h = NULL;
    if (h_card != &g_card || !g_card.open)
        fail(NULL, ERR_HANDLE, "invalid or closed card handle");
    else if (camera_index != 0)
        fail(&g_card, ERR_INDEX, "no camera %u on the card", camera_index);
    else {
        if (!g_camera.open) {
            reset_level(LEVEL_CAMERA);
            g_cb_timeout_ms = FOREVER;
            g_camera.open = true;
        }
        h = &g_camera;
    }
    pthread_mutex_unlock(&g_lock);
    return h;
}

EXPORT bool scap_close_by_camera(void *h_cap)
{
    pthread_mutex_lock(&g_lock);
    bool ok = h_cap == &g_camera ? reach(h_cap, LEVEL_CAMERA) != NULL : fail(NULL, ERR_HANDLE, "not a camera handle");
    pthread_mutex_unlock(&g_lock);
    if (ok)
        close_camera();
    return ok;
}

EXPORT bool scap_close_card(void *h_cap)
{
    pthread_mutex_lock(&g_lock);
    bool ok = h_cap == &g_card ? reach(h_cap, LEVEL_INTERFACE) != NULL : fail(NULL, ERR_HANDLE, "not a card handle");
    pthread_mutex_unlock(&g_lock);
    if (ok)
        scap_done();
    return ok;
}

EXPORT bool scap_close_by_card(void *h_cap)
{
    pthread_mutex_lock(&g_lock);
    bool ok = reach(h_cap, LEVEL_INTERFACE) != NULL;
    pthread_mutex_unlock(&g_lock);
    if (ok)
        scap_done();
    return ok;
}

EXPORT bool scap_set_string(void *h_cap, int level, const char *feature, const char *value)
{
    pthread_mutex_lock(&g_lock);
    scap_t *h = reach(h_cap, level);
    bool ok = h && set_string(h, level, feature, value);
    pthread_mutex_unlock(&g_lock);
    return ok;
}

EXPORT bool scap_set_integer(void *h_cap, int level, const char *feature, int64_t value)
{
    pthread_mutex_lock(&g_lock);
    scap_t *h = reach(h_cap, level);
    bool ok = h && set_integer(h, level, feature, value);
    pthread_mutex_unlock(&g_lock);
    return ok;
}

EXPORT bool scap_set_float(void *h_cap, int level, const char *feature, double value)
{
    pthread_mutex_lock(&g_lock);
    scap_t *h = reach(h_cap, level);
    bool ok = h && set_float(h, level, feature, value);
    pthread_mutex_unlock(&g_lock);
    return ok;
}

EXPORT bool scap_set_command(void *h_cap, int level, const char *feature)
{
    pthread_mutex_lock(&g_lock);
    scap_t *h = reach(h_cap, level);
    bool ok = h && run_command(h, level, feature);
    pthread_mutex_unlock(&g_lock);
    return ok;
}

/* A feature to read, or NULL with an error. Called with g_lock held. */
static feature_t *feature_to_read(void *h_cap, int level, const char *feature, scap_t **h)
{
    feature_t *f = NULL;
    if ((*h = reach(h_cap, level)) && !(f = find(level, feature)))
        fail(*h, ERR_NOT_FOUND, "feature %s not found", feature);
    return f;
}

EXPORT bool scap_get_string(void *h_cap, int level, const char *feature, char *value, uint64_t *size)
{
    pthread_mutex_lock(&g_lock);
    scap_t *h;
    feature_t *f = feature_to_read(h_cap, level, feature, &h);
    bool ok = f != NULL;
    if (ok) {
        char text[256];
        text_of(f, text, sizeof text);
        uint64_t len = strlen(text);
        if (len + 1 > *size)
            ok = fail(h, ERR_SIZE, "%s needs %llu bytes", feature, (unsigned long long)(len + 1));
        else
            memcpy(value, text, len + 1);
        *size = ok ? len : len + 1;
    }
    pthread_mutex_unlock(&g_lock);
    return ok;
}

EXPORT bool scap_get_integer(void *h_cap, int level, const char *feature, int64_t *value)
{
    pthread_mutex_lock(&g_lock);
    scap_t *h;
    feature_t *f = feature_to_read(h_cap, level, feature, &h);
    bool ok = f && (f->type == T_INTEGER || f->type == T_FLOAT || fail(h, ERR_VALUE, "%s is not a number", feature));
    if (ok)
        *value = f->type == T_INTEGER ? f->i : (int64_t)f->f;
    pthread_mutex_unlock(&g_lock);
    return ok;
}

EXPORT bool scap_get_float(void *h_cap, int level, const char *feature, double *value)
{
    pthread_mutex_lock(&g_lock);
    scap_t *h;
    feature_t *f = feature_to_read(h_cap, level, feature, &h);
    bool ok = f && (f->type == T_INTEGER || f->type == T_FLOAT || fail(h, ERR_VALUE, "%s is not a number", feature));
    if (ok)
        *value = f->type == T_FLOAT ? f->f : (double)f->i;
    pthread_mutex_unlock(&g_lock);
    return ok;
}

EXPORT bool scap_get_node_info(void *h_cap, int level, const char *feature, mw_node_info_t *info)
{
    pthread_mutex_lock(&g_lock);
    scap_t *h;
    feature_t *f = feature_to_read(h_cap, level, feature, &h);
    if (f) {
        memset(info, 0, sizeof *info);
        info->node_type = f->type;
        info->mode_access = ACCESS_RW;
        if (f->type == T_INTEGER)
            info->node_info.integer_info = (integer_info_t){ INT64_MIN, INT64_MAX, 1, f->i };
        else if (f->type == T_FLOAT)
            info->node_info.float_info = (float_info_t){ -DBL_MAX, DBL_MAX, 0, f->f };
        else if (f->type == T_ENUMERATION)
            for (const char *const *e = f->entries; *e; e++) {
                info->node_info.enum_info.str_num++;
                info->node_info.enum_info.str_need_size += (uint32_t)strlen(*e) + 1;
            }
    }
    pthread_mutex_unlock(&g_lock);
    return f != NULL;
}

EXPORT bool scap_set_param_by_file(void *h_cap, int level, const char *config_file)
{
    pthread_mutex_lock(&g_lock);
    scap_t *h = reach(h_cap, level);
    bool ok = h && set_from_file(h, level, config_file);
    pthread_mutex_unlock(&g_lock);
    return ok;
}

EXPORT int scap_get_last_error(void *h_cap)
{
    pthread_mutex_lock(&g_lock);
    int code = h_cap == &g_card || h_cap == &g_camera ? ((scap_t *)h_cap)->last_error : ERR_HANDLE;
    pthread_mutex_unlock(&g_lock);
    return code;
}

EXPORT int scap_get_last_error_info(char *text, uint64_t *size)
{
    pthread_mutex_lock(&g_lock);
    int code = g_err_code;
    if (text && *size > 0)
        snprintf(text, (size_t)*size, "%s", g_err_text);
    *size = strlen(g_err_text);
    pthread_mutex_unlock(&g_lock);
    return code;
}

EXPORT bool scap_preread_device_info(void *h_card, uint32_t dev_index, gentl_dev_info *info)
{
    pthread_mutex_lock(&g_lock);
    scap_t *h = reach(h_card, LEVEL_DEVICE);
    bool ok = h && (dev_index == 0 || fail(h, ERR_INDEX, "no camera %u on the card", dev_index));
    if (ok) {
        memset(info, 0, sizeof *info);
        snprintf(info->DeviceID, sizeof info->DeviceID, "CXP_DEV_0");
        snprintf(info->DeviceVendorName, sizeof info->DeviceVendorName, VENDOR_NAME);
        snprintf(info->DeviceModelName, sizeof info->DeviceModelName, MODEL_NAME);
        snprintf(info->DeviceSerialNumber, sizeof info->DeviceSerialNumber, SERIAL_NUMBER);
        snprintf(info->DeviceDisplayName, sizeof info->DeviceDisplayName, VENDOR_NAME " " MODEL_NAME);
        snprintf(info->TlType, sizeof info->TlType, "CXP");
        info->DevIndex = 0;
        info->MaxDevNum = 1;
        info->IsAvailable = 1;
    }
    pthread_mutex_unlock(&g_lock);
    return ok;
}

EXPORT bool scap_get_data_stream_info(void *h_cap, cxp_ds_info *info, int32_t fast_mode)
{
    (void)fast_mode;
    pthread_mutex_lock(&g_lock);
    bool ok = reach(h_cap, LEVEL_CAMERA) != NULL;
    if (ok) {
        memset(info, 0, sizeof *info);
        info->payload_size = (uint64_t)(number_value(LEVEL_CAMERA, "Width") * number_value(LEVEL_CAMERA, "Height"));
        info->defines_payloadsize = 1;
        info->announce_min = 1;
        info->is_grabbing = g_cap.running && !g_cap.ended;
        info->num_announced = g_cap.buf_count;
        for (uint32_t i = 0; i < g_cap.buf_count; i++)
            info->num_queued += g_cap.bufs[i].state == BUF_FREE;
    }
    pthread_mutex_unlock(&g_lock);
    return ok;
}

EXPORT bool scap_set_callback_param(void *h_cap, const cxp_callback_param *param)
{
    pthread_mutex_lock(&g_lock);
    bool ok = reach(h_cap, LEVEL_CAMERA) != NULL;
    if (ok)
        g_cb_timeout_ms = param->i_timeout;
    pthread_cond_broadcast(&g_cond);
    pthread_mutex_unlock(&g_lock);
    return ok;
}

/* with_control comes as a 4-byte BOOL: LibScap.cs declares it without MarshalAs. */
EXPORT bool scap_start_capture(void *h_cap, scap_callback frame_cb, void *p_cb_context, uint32_t buf_count,
                               uint64_t cap_count, int32_t with_control)
{
    return start(h_cap, false, frame_cb, p_cb_context, buf_count, cap_count, with_control != 0);
}

EXPORT bool scap_stop_capture(void *h_cap)
{
    return stop(h_cap);
}

EXPORT bool scap_start(void *h_cap, uint32_t buf_count)
{
    return start(h_cap, true, NULL, NULL, buf_count, FOREVER, true);
}

EXPORT bool scap_stop(void *h_cap)
{
    return stop(h_cap);
}

static bool set_paused(void *h_cap, bool paused)
{
    pthread_mutex_lock(&g_lock);
    scap_t *h = reach(h_cap, LEVEL_CAMERA);
    bool ok = h && (g_cap.running || fail(h, ERR_STATE, "capture is not running"));
    if (ok)
        g_cap.paused = paused;
    pthread_cond_broadcast(&g_cond);
    pthread_mutex_unlock(&g_lock);
    return ok;
}

EXPORT bool scap_pause(void *h_cap)
{
    return set_paused(h_cap, true);
}

EXPORT bool scap_restart(void *h_cap)
{
    return set_paused(h_cap, false);
}

EXPORT bool scap_get_buf(void *h_cap, uint64_t timeout_ms, void **h_buf, void **base, uint64_t *size)
{
    pthread_mutex_lock(&g_lock);
    scap_t *h = reach(h_cap, LEVEL_CAMERA);
    bool ok = h && ((g_cap.running && g_cap.queue_mode) || fail(h, ERR_STATE, "no queue capture is running"));
    uint64_t deadline = timeout_ms == FOREVER ? FOREVER : now_us() + timeout_ms * 1000u;
    while (ok && g_cap.ready_len == 0) {
        if (!g_cap.running)
            ok = fail(h, ERR_STATE, "capture stopped");
        else if (now_us() >= deadline)
            ok = fail(h, ERR_TIMEOUT, "no frame within %llu ms", (unsigned long long)timeout_ms);
        else
            wait_until(deadline);
    }
    if (ok) {
        buf_t *buf = &g_cap.bufs[g_cap.ready[g_cap.ready_head]];
        g_cap.ready_head = (g_cap.ready_head + 1) % g_cap.buf_count;
        g_cap.ready_len--;
        buf->state = BUF_OUT;
        *h_buf = buf;
        *base = buf->base;
        *size = (uint64_t)(g_cap.width * g_cap.height);
    }
    pthread_mutex_unlock(&g_lock);
    return ok;
}

EXPORT bool scap_back_buffer(void *h_cap, void *h_buf)
{
    pthread_mutex_lock(&g_lock);
    scap_t *h = reach(h_cap, LEVEL_CAMERA);
    buf_t *buf = h_buf;
    bool ok = h && ((g_cap.running && buf >= g_cap.bufs && buf < g_cap.bufs + g_cap.buf_count && buf->state == BUF_OUT)
                    || fail(h, ERR_VALUE, "not a buffer handed out"));
    if (ok)
        buf->state = BUF_FREE;
    pthread_cond_broadcast(&g_cond);
    pthread_mutex_unlock(&g_lock);
    return ok;
}
