/* The simulated headset base's end of the mails in mails.h: answers the mails the PC sends and
 * builds the requests a headset button press sends. Used by the HsHid stand-in. */
#include "mails.h"

static const char *sp_to_hs[] = { "API_VERSION", "RING_ON", "RING_OFF", "HOOK_ON", "HOOK_OFF", "MUTE_ON", "MUTE_OFF",
                                  "HOLD_ON", "HOLD_OFF", "MUSIC_ON", "MUSIC_PAUSED", "MUSIC_OFF", "PING" };
static const char *cc_hs_to_sp[] = { "HOOK_ON_REQ", "HOOK_OFF_REQ", "REJECT_REQ", "HOLD_REQ", "RETRIEVE_REQ", "HOLD_ACCEPT_REQ",
                                     "END_ACCEPT_REQ", "CALL_SWAP_REQ", "REDIAL_REQ", "MUTE_ON_REQ", "MUTE_OFF_REQ", "IGNORE_REQ", "PING_REQ" };
static const char *us_hs_to_sp[] = { "MUTE_ON_REQ", "MUTE_OFF_REQ" };
#define COUNT(a) (int)(sizeof(a) / sizeof((a)[0]))

static const char *name_of(const char **names, int count, int i) { return i >= 0 && i < count ? names[i] : "UNKNOWN"; }

static int index_of(const char **names, int count, const char *name)
{
    for (int i = 0; i < count; i++) if (strcmp(names[i], name) == 0) return i;
    return -1;
}

/* Returns 1 when the mail is one of mails.h; reply gets the answer (replyLen 0 for none) and
 * desc a line such as "cc RING_ON 7" that the base records. */
int StubBase_AnswerMail(const uint8_t *data, int size, uint8_t *reply, int *replyLen, char *desc, int descLen)
{
    uint16_t type; uint8_t cmd; uint32_t callId = 0;
    *replyLen = 0;
    if (size < 4) return 0;
    int st = parse_mail(NULL, "", data, size, &type, &cmd, &callId);
    switch (type) {
    case CC_SP_COMMAND_IND:
        if (st == ST_VERSION_NOT_SUPPORTED) {
            build_rej(reply, REJ_MAIL_SIZE, CC_COMMAND_REJ, cmd, 2 /* COMMAND_VERSION_UNKNOWN */);
            *replyLen = REJ_MAIL_SIZE;
            snprintf(desc, descLen, "cc-rejected %s", name_of(sp_to_hs, COUNT(sp_to_hs), cmd));
            return 1;
        }
        build_cmd(reply, CMD_MAIL_SIZE, CC_SP_COMMAND_RES, cmd, callId);
        *replyLen = CMD_MAIL_SIZE;
        snprintf(desc, descLen, "cc %s %u", name_of(sp_to_hs, COUNT(sp_to_hs), cmd), callId);
        return 1;
    case CC_COMMAND_REJ:
        snprintf(desc, descLen, "cc-reject %s %d", name_of(cc_hs_to_sp, COUNT(cc_hs_to_sp), cmd), size > 4 ? data[4] : -1);
        return 1;
    case US_HS_COMMAND_CFM:
        snprintf(desc, descLen, "us-confirm %s %u", name_of(us_hs_to_sp, COUNT(us_hs_to_sp), cmd), callId);
        return 1;
    case US_COMMAND_REJ:
    case LOG_COMMAND_REJ:
        snprintf(desc, descLen, "%s-reject %d %d", type == US_COMMAND_REJ ? "us" : "log", cmd, size > 4 ? data[4] : -1);
        return 1;
    }
    return 0;
}

/* Builds the mail of a headset button press: api "cc" or "us" with a request name, or "log"
 * with a trace text. Returns 0 for an unknown name. */
int StubBase_BuildRequest(const char *api, const char *name, uint32_t callId, uint8_t *mail, int *mailLen)
{
    int cmd;
    if (strcmp(api, "cc") == 0 && (cmd = index_of(cc_hs_to_sp, COUNT(cc_hs_to_sp), name)) >= 0) {
        build_cmd(mail, CMD_MAIL_SIZE, CC_HS_COMMAND_REQ, cmd, callId);
        *mailLen = CMD_MAIL_SIZE;
        return 1;
    }
    if (strcmp(api, "us") == 0 && (cmd = index_of(us_hs_to_sp, COUNT(us_hs_to_sp), name)) >= 0) {
        build_cmd(mail, CMD_MAIL_SIZE, US_HS_COMMAND_REQ, cmd, callId);
        *mailLen = CMD_MAIL_SIZE;
        return 1;
    }
    if (strcmp(api, "log") == 0) {
        int n = (int)strlen(name) > 1000 ? 1000 : (int)strlen(name);
        put_header(mail, LOG_SUBPACKET_LOGGING, 0);
        memcpy(mail + 4, name, n);
        *mailLen = 4 + n;
        return 1;
    }
    return 0;
}
