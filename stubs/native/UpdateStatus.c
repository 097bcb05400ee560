/* Stand-in for the maker's UpdateStatus.dll: builds and parses headset status mails (mails.h). */
#include "mails.h"

int HsUpdateStatusCpp_HandleIncomingMail(const char *dev, log_cb cb, const uint8_t *data, uint8_t size, uint16_t *mailType, uint8_t *cmd, uint32_t *callId, int *err)
{
    int st = parse_mail(cb, dev, data, size, mailType, cmd, callId);
    *err = st;
    return st;
}

int HsUpdateStatusCpp_GetMailSize(const char *dev, log_cb cb, uint16_t mailType, uint8_t cmd, uint8_t *size)
{
    if (mailType != US_HS_COMMAND_CFM && mailType != US_HS_COMMAND_REQ) return ST_PARAMETER_INVALID;
    *size = CMD_MAIL_SIZE;
    return ST_SUCCESS;
}

int HsUpdateStatusCpp_GenerateCommandConfirmMail(const char *dev, log_cb cb, uint8_t cmd, uint32_t callId, uint8_t *data, uint8_t size)
{
    log_to(cb, LVL_TRACE, "%s: confirm of status request %d", dev, cmd);
    return build_cmd(data, size, US_HS_COMMAND_CFM, cmd, callId);
}

int HsUpdateStatusCpp_GenerateCommandRejectMail(const char *dev, log_cb cb, uint8_t cmd, uint8_t err, uint8_t *data, uint8_t size)
{
    return build_rej(data, size, US_COMMAND_REJ, cmd, err);
}

int HsUpdateStatusCpp_GetRejMailSize(const char *dev, log_cb cb, uint8_t err, uint8_t *size)
{
    *size = REJ_MAIL_SIZE;
    return ST_SUCCESS;
}

int HsUpdateStatusCpp_GetErrorType(const char *dev, log_cb cb, const uint8_t *data, uint8_t size, uint8_t *err)
{
    if (size < REJ_MAIL_SIZE || mail_type(data) != US_COMMAND_REJ) return ST_PARAMETER_INVALID;
    *err = data[4];
    return ST_SUCCESS;
}

void SetLogCallBackFunction(const char *dev, log_cb cb)
{
    set_callback(dev, cb);
}
