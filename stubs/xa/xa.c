/*
 * Stand-in for the vendor's native pen driver xa.dll (a device driver that can't be had here).
 * Under Mono, BribeDor.dll.config sends BribeDor's kernel32.dll imports to this libxa.so, so it
 * exports LoadLibrary, GetProcAddress, GetLastError and FreeLibrary itself, and hands out by
 * ordinal the entries whose delegates PublicDefs.cs declares (_R1 to _R16, _DR100).
 *
 * Pen to driver (ordinal 3): [event code][that event's packed struct, little-endian]; the AFE
 * callback gets the pen id, the code and a pointer to the struct. AFE_GetVersion and AFE_GetDots
 * carry a pointer, which this driver builds from the payload.
 * Driver to pen (ordinal 4 and the working-mode states of ordinal 14): [action][data] through the
 * notify callback, to one pen, or to each connected pen when the id is 0.
 */
#include <stdint.h>
#include <string.h>
#include <strings.h>
#include <stdlib.h>

#define AFE_Dot 101
#define AFE_GetVersion 102
#define AFE_GetDots 107
#define AFA_Do 13
#define MAX_PENS 256

typedef void (*afe_callback)(uint64_t id, int type, const uint8_t *ptr, int size);
typedef void (*notify_callback)(uint64_t id, const uint8_t *data, int len);

#pragma pack(push, 1)
struct afe_dot { uint16_t x, y; uint32_t page; uint16_t book_no, book_width, book_height;
                 uint32_t reserved1; uint8_t type; uint16_t pr; };
struct afe_get_version { uint16_t count; const uint8_t *version; };
struct afe_get_dots { int32_t readcnt, readedcnt, totalcnt, dotcnt; const uint8_t *list; };
#pragma pack(pop)

static afe_callback afe;
static notify_callback notify;
static uint32_t last_error;
static struct { uint64_t id; int state; } pens[MAX_PENS];
static int pen_count;
static const char version_name[20] = "xa stand-in 1.0";
static char module_handle;

static int *pen_state(uint64_t id, int create)
{
    for (int i = 0; i < pen_count; i++)
        if (pens[i].id == id) return &pens[i].state;
    if (!create || pen_count == MAX_PENS) return NULL;
    pens[pen_count].id = id;
    return &pens[pen_count++].state;
}

static void send_to_pen(uint64_t id, const uint8_t *data, int len)
{
    if (!notify) return;
    if (id != 0) { notify(id, data, len); return; }
    for (int i = 0; i < pen_count; i++)
        if (pens[i].state == 1) notify(pens[i].id, data, len);
}

/* 1 */ static int set_afe_delegate(int64_t func) { afe = (afe_callback)(intptr_t)func; return 0; }
/* 2 */ static int set_notify_delegate(void *func) { notify = (notify_callback)func; return 0; }

/* 3 */ static int received_data(const uint8_t *mac, int len, const uint8_t *data)
{
    if (!afe || len < 1) return -1;
    uint64_t id = 0;
    for (int i = 0; i < 6; i++) id = (id << 8) | mac[i];
    int code = data[0];
    const uint8_t *payload = data + 1;
    int size = len - 1;

    if (code == AFE_GetVersion && size >= 2) {
        struct afe_get_version v;
        memcpy(&v.count, payload, 2);
        if (v.count > size - 2) v.count = (uint16_t)(size - 2);
        v.version = payload + 2;
        afe(id, code, (const uint8_t *)&v, sizeof v);
    } else if (code == AFE_GetDots && size >= 16) {
        struct afe_get_dots d;
        memcpy(&d, payload, 16);
        if (d.dotcnt > (size - 16) / (int)sizeof(struct afe_dot)) d.dotcnt = (size - 16) / sizeof(struct afe_dot);
        d.list = d.dotcnt > 0 ? payload + 16 : NULL;
        afe(id, code, (const uint8_t *)&d, sizeof d);
    } else {
        afe(id, code, payload, size);
    }
    return 0;
}

/* 4 */ static int do_action(uint64_t id, int action, const uint8_t *extra, int length)
{
    if (length < 0) return -1;
    uint8_t *buf = malloc((size_t)length + 1);
    if (!buf) return -1;
    buf[0] = (uint8_t)action;
    if (length > 0 && extra) memcpy(buf + 1, extra, (size_t)length);
    send_to_pen(id, buf, length + 1);
    free(buf);
    return 0;
}

/* the router entries answer 0: 5, 6, 7, 11, 12, 13 take nothing, 9 and 10 a pen id */
static int router_none(void) { return 0; }
static int router_pen(uint64_t id) { (void)id; return 0; }
/* 16 */ static int write_data(uint64_t id, const void *data, int len) { (void)id; (void)data; (void)len; return 0; }

/* 8 */ static int get_pen_state(uint64_t id)
{
    int *state = pen_state(id, 0);
    return state ? *state : 0;
}

/* 14 */ static int do_state(uint64_t id, int state, void *data)
{
    (void)data;
    if (state == 1 || state == 2) {
        int *slot = pen_state(id, 1);
        if (slot) *slot = state;
    } else if (state >= 3 && state <= 7) {
        uint8_t cmd[2] = { AFA_Do, (uint8_t)state };
        send_to_pen(id, cmd, 2);
    }
    return 0;
}

/* 15 */ static const char *get_version(int type) { (void)type; return version_name; }

/* 100 */ static int direct_dot(uint64_t id, int x, int y, int page, int type, int pr)
{
    if (!afe) return -1;
    struct afe_dot dot = { 0 };
    dot.x = (uint16_t)x; dot.y = (uint16_t)y; dot.page = (uint32_t)page;
    dot.type = (uint8_t)type; dot.pr = (uint16_t)pr;
    afe(id, AFE_Dot, (const uint8_t *)&dot, sizeof dot);
    return 0;
}

void *LoadLibrary(const char *name)
{
    if (name && strcasecmp(name, "xa.dll") == 0) return &module_handle;
    last_error = 126; /* ERROR_MOD_NOT_FOUND */
    return NULL;
}

uint32_t GetLastError(void) { return last_error; }

int FreeLibrary(void *module) { return module == &module_handle; }

void *GetProcAddress(void *module, int ordinal)
{
    if (module != &module_handle) { last_error = 6; return NULL; }
    switch (ordinal) {
    case 1: return (void *)set_afe_delegate;
    case 2: return (void *)set_notify_delegate;
    case 3: return (void *)received_data;
    case 4: return (void *)do_action;
    case 5: case 6: case 7: case 11: case 12: case 13: return (void *)router_none;
    case 8: return (void *)get_pen_state;
    case 9: case 10: return (void *)router_pen;
    case 14: return (void *)do_state;
    case 15: return (void *)get_version;
    case 16: return (void *)write_data;
    case 100: return (void *)direct_dot;
    }
    last_error = 127; /* ERROR_PROC_NOT_FOUND */
    return NULL;
}
