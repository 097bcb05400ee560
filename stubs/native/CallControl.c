/* Stand-in for the maker's CallControl.dll: builds and parses call-control mails (mails.h). */
#include "mails.h"

int HsCallControlCpp_HandleIncomingMail(const char *dev, log_cb cb, const uint8_t *data, uint8_t size, uint16_t *mailType, uint8_t *cmd, uint32_t *callId, int *err)
{
    int st = parse_mail(cb, dev, data, size, mailType, cmd, callId);
    *err = st;
    if (st == ST_SUCCESS && *mailType != CC_COMMAND_REJ && size < CMD_MAIL_SIZE) st = ST_MAILSIZE_WRONG;
    return st;
}

int HsCallControlCpp_GetMailSize(const char *dev, log_cb cb, uint16_t mailType, uint8_t cmd, uint8_t *size)
{
    if (mailType != CC_SP_COMMAND_IND && mailType != CC_SP_COMMAND_RES && mailType != CC_HS_COMMAND_REQ) {
        log_to(cb, LVL_WARN, "%s: no call-control mail of type 0x%04X", dev, mailType);
        return ST_PARAMETER_INVALID;
    }
    *size = CMD_MAIL_SIZE;
    return ST_SUCCESS;
}

int HsCallControlCpp_GetRejMailSize(const char *dev, log_cb cb, uint8_t err, uint8_t *size)
{
    *size = REJ_MAIL_SIZE;
    return ST_SUCCESS;
}

int HsCallControlCpp_GenerateCommandIndicationMail(const char *dev, log_cb cb, uint8_t cmd, uint8_t *data, uint8_t size)
{
    return build_cmd(data, size, CC_SP_COMMAND_IND, cmd, 0);
}

int HsCallControlCpp_GenerateCcCommandIndicationMail(const char *dev, log_cb cb, uint8_t cmd, uint8_t *data, uint8_t size, uint32_t callId)
{
    log_to(cb, LVL_TRACE, "%s: command indication %d for call %u", dev, cmd, callId);
    return build_cmd(data, size, CC_SP_COMMAND_IND, cmd, callId);
}

int HsCallControlCpp_GetErrorType(const char *dev, log_cb cb, const uint8_t *data, uint8_t size, uint8_t *err)
{
    if (size < REJ_MAIL_SIZE || mail_type(data) != CC_COMMAND_REJ) { log_to(cb, LVL_WARN, "%s: not a reject mail", dev); return ST_PARAMETER_INVALID; }
    *err = data[4];
    return ST_SUCCESS;
}

int HsCallControlCpp_GenerateCommandRejectMail(const char *dev, log_cb cb, uint8_t cmd, uint8_t err, uint8_t *data, uint8_t size)
{
    return build_rej(data, size, CC_COMMAND_REJ, cmd, err);
}

void SetLogCallBackFunction(const char *dev, log_cb cb)
{
    set_callback(dev, cb);
    log_to(cb, LVL_DEBUG, "%s: call-control log callback set", dev);
}
