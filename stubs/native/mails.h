/* Stand-in for the headset maker's native mail libraries: the one place that holds the mail
 * layout shared by libCallControl, libUpdateStatus, libTargetTrace and the simulated base.
 * Every mail starts with its type (u16, little-endian) and a version byte:
 *   command mail: type, version, cmd, callId (u32 LE)        -> 8 bytes
 *   reject mail:  type, version, cmd, err                    -> 5 bytes
 *   log mail:     type, version, cmd, text...                -> 3 + n bytes */
#ifndef STUB_MAILS_H
#define STUB_MAILS_H
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <stdarg.h>

#define MAIL_VERSION 1
#define CMD_MAIL_SIZE 8
#define REJ_MAIL_SIZE 5

enum { CC_SP_COMMAND_IND = 0x5001, CC_SP_COMMAND_RES = 0x5002, CC_HS_COMMAND_REQ = 0x5003, CC_COMMAND_REJ = 0x5004,
       US_HS_COMMAND_REQ = 0x5101, US_HS_COMMAND_CFM = 0x5102, US_COMMAND_REJ = 0x5103,
       LOG_COMMAND_CNF = 0x5201, LOG_COMMAND_REJ = 0x5202, LOG_SUBPACKET_LOGGING = 0x5203 };

/* status values shared by the three APIs */
enum { ST_SUCCESS = 0, ST_UNSUCCESSFUL = 1, ST_MAILSIZE_WRONG = 2, ST_VERSION_NOT_SUPPORTED = 3, ST_PARAMETER_INVALID = 5 };

typedef void (*log_cb)(uint8_t level, const char *message);
enum { LVL_TRACE = 0, LVL_DEBUG = 1, LVL_INFO = 2, LVL_WARN = 3, LVL_ERROR = 4 };

static inline uint16_t mail_type(const uint8_t *d) { return (uint16_t)(d[0] | (d[1] << 8)); }

static inline void put_header(uint8_t *d, uint16_t type, uint8_t cmd)
{
    d[0] = (uint8_t)type; d[1] = (uint8_t)(type >> 8); d[2] = MAIL_VERSION; d[3] = cmd;
}

static inline void put_u32(uint8_t *d, uint32_t v) { d[0] = v; d[1] = v >> 8; d[2] = v >> 16; d[3] = v >> 24; }
static inline uint32_t get_u32(const uint8_t *d) { return d[0] | (d[1] << 8) | (d[2] << 16) | ((uint32_t)d[3] << 24); }

static inline void log_to(log_cb cb, uint8_t level, const char *fmt, ...)
{
    if (!cb) return;
    char text[300];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(text, sizeof text, fmt, ap);
    va_end(ap);
    cb(level, text);
}

/* Parses a command or reject mail: fills type, cmd, callId; returns a status. */
static inline int parse_mail(log_cb cb, const char *dev, const uint8_t *d, int size, uint16_t *type, uint8_t *cmd, uint32_t *callId)
{
    if (size < 4) { log_to(cb, LVL_WARN, "%s: mail of %d bytes is too short", dev, size); return ST_MAILSIZE_WRONG; }
    *type = mail_type(d);
    *cmd = d[3];
    if (d[2] != MAIL_VERSION) { log_to(cb, LVL_WARN, "%s: mail 0x%04X has version %d", dev, *type, d[2]); return ST_VERSION_NOT_SUPPORTED; }
    if (size >= CMD_MAIL_SIZE && callId) *callId = get_u32(d + 4);
    log_to(cb, LVL_TRACE, "%s: mail 0x%04X cmd %d", dev, *type, *cmd);
    return ST_SUCCESS;
}

static inline int build_cmd(uint8_t *d, int size, uint16_t type, uint8_t cmd, uint32_t callId)
{
    if (!d || size < CMD_MAIL_SIZE) return ST_MAILSIZE_WRONG;
    put_header(d, type, cmd); put_u32(d + 4, callId);
    return ST_SUCCESS;
}

static inline int build_rej(uint8_t *d, int size, uint16_t type, uint8_t cmd, uint8_t err)
{
    if (!d || size < REJ_MAIL_SIZE) return ST_MAILSIZE_WRONG;
    put_header(d, type, cmd); d[4] = err;
    return ST_SUCCESS;
}

/* One log callback per device serial, as SetLogCallBackFunction registers it. */
#define MAX_DEVICES 32
static struct { char dev[64]; log_cb cb; } callbacks[MAX_DEVICES];
static inline void set_callback(const char *dev, log_cb cb)
{
    int free_slot = -1;
    for (int i = 0; i < MAX_DEVICES; i++) {
        if (strcmp(callbacks[i].dev, dev) == 0) { callbacks[i].cb = cb; return; }
        if (free_slot < 0 && !callbacks[i].dev[0]) free_slot = i;
    }
    if (free_slot >= 0) { snprintf(callbacks[free_slot].dev, sizeof callbacks[0].dev, "%s", dev); callbacks[free_slot].cb = cb; }
}
#endif
