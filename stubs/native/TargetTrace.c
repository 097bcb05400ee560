/* Stand-in for the maker's TargetTrace.dll: passes the base's trace text to the log callback. */
#include "mails.h"

int TargetTraceCpp_GetRejMailSize(const char *dev, log_cb cb, uint8_t err, uint16_t *size)
{
    *size = REJ_MAIL_SIZE;
    return ST_SUCCESS;
}

int TargetTraceCpp_HandleIncomingMail(const char *dev, log_cb cb, const uint8_t *data, uint16_t size, uint16_t *mailType, uint8_t *cmd, int *err)
{
    int st = parse_mail(cb, dev, data, size, mailType, cmd, NULL);
    *err = st;
    if (st == ST_SUCCESS && *mailType == LOG_SUBPACKET_LOGGING)
        log_to(cb, LVL_INFO, "%s: %.*s", dev, size - 4, (const char *)data + 4);
    return st;
}

int TargetTraceCpp_GenerateCommandRejectMail(const char *dev, log_cb cb, uint8_t cmd, uint8_t err, uint8_t *data, uint16_t size)
{
    return build_rej(data, size, LOG_COMMAND_REJ, cmd, err);
}

int TargetTraceCpp_GetErrorType(const char *dev, log_cb cb, const uint8_t *data, uint8_t size, uint8_t *err)
{
    if (size < REJ_MAIL_SIZE) return ST_PARAMETER_INVALID;
    *err = data[4];
    return ST_SUCCESS;
}

void SetLogCallBackFunction(const char *dev, log_cb cb)
{
    set_callback(dev, cb);
}
