/*
 * Status codes, setting identifiers, mail types, and command and error codes for the base's
 * configuration, call-control, headset-status and PC-log interfaces. Mail types are ushort to
 * match the 16-bit type at the head of each mail, while settings, commands and errors fit in one
 * mail byte. HsCommunication.Request casts the status byte of a configuration confirm to
 * UsbCfgApiStatusType. HsConfiguration also returns several EHS and voice-prompt codes from its
 * own checks, made before or instead of a request.
 */
namespace HeadsetApi
{
    /// <summary>
    /// Status of the configuration API. SUCCESS and API_STATUS_OK are one value under two names.
    /// The API_STATUS_*, API_REGISTRATIONS_CHANGED, API_SYNC_TIME_DATE_REQUESTED and
    /// API_CONFIG_SETTING_CHANGED values are also sent by the base as configuration events.
    /// </summary>
    public enum UsbCfgApiStatusType
    {
        /// <summary>
        /// Where two names share a value, Enum.ToString may give either one, so a logged status of
        /// 0 can show as SUCCESS or as API_STATUS_OK.
        /// </summary>
        SUCCESS = 0,
        API_STATUS_OK = 0,
        NO_COMPATIBLE_DEVICES = 1,
        CANNOT_FIND_DEVICE = 2,
        DEVICE_REMOVED = 3,
        API_DEVICE_BUSY = 4,
        API_DEVICE_NOACCESS = 5,
        API_COMMAND_FAILED = 6,
        API_NO_RESPONSE = 7,
        API_CHECK_FAILED = 8,
        API_PARAMETER_INVALID = 9,
        API_SET_ID_INVALID = 10,
        API_EHS_NOT_SUPPORTED = 11,
        /// <summary>
        /// HsConfiguration returns 12 to 16 from its own checks: 12 when EhsPhones.xml is absent,
        /// 13 when the base reports no phone model, 15 when the database lacks the phone or its
        /// protocol, 16 when it lacks a slider position, and 14 when an EHS request gets any status
        /// but OK or no response.
        /// </summary>
        API_EXTERNAL_EHS_DATABASE_MISSING = 12,
        API_EHS_PHONEMODEL_NOT_FOUND = 13,
        API_EHS_SETTINGS_NOT_SET = 14,
        API_EHS_PHONENAME_NOT_FOUND = 15,
        API_SLIDER_POSITION_NOT_FOUND = 16,
        /// <summary>
        /// These are local results too: 17 when the language map is empty, 18 when the identifier
        /// list is not two bytes per language, 19 when an LCID is not in the map, and 20 when the
        /// base's index falls outside the map.
        /// </summary>
        API_VP_LANGUAGE_NOT_SUPPORTED = 17,
        API_VP_LANGUAGE_MAP_INVALID = 18,
        API_VP_LCID_NOT_FOUND = 19,
        API_VP_LANGUAGE_NOT_FOUND = 20,
        /// <summary>
        /// Values 21 to 31 have no name; a status byte in that range still casts to this enum and
        /// prints as its number.
        /// </summary>
        API_STATUS_WIRELESS_HEADSET_BATTERY_UPDATE = 32,
        API_STATUS_SMART_RELEASE_HEADSET_BATTERY_UPDATE = 33,
        API_REGISTRATIONS_CHANGED = 34,
        API_SYNC_TIME_DATE_REQUESTED = 35,
        API_CONFIG_SETTING_CHANGED = 36,
        API_STATUS_DEVICE_BATTERY_UPDATE = 37,
    }

    /// <summary>
    /// Identifiers of the base's configuration values. PARAMETER_INVALID names no setting.
    /// </summary>
    public enum UsbCfgApiSettingsType : byte
    {
        /// <summary>
        /// HsConfiguration keys its config copy by the id byte cast to this enum, so ids the base
        /// reports above 32 are kept as unnamed values.
        /// </summary>
        AUTO_MUTE = 0,
        POWER_MODE = 1,
        BASE_TIME_FORMAT = 2,
        AUTO_ANSWER = 3,
        SECONDARY_DEREGISTER_AT_HOOK_ON = 4,
        MY_SIDE_TONE_LEVEL = 5,
        ACTIVE_AUDIO_DEVICE = 6,
        NOISE_REDUCTION = 7,
        ANC_ENABLED = 8,
        ANC_ON_MODE = 9,
        SILENT_MODE_ACTIVATED = 10,
        SILENT_MODE_ENABLED = 11,
        EQUALIZER_CONFIGURATION = 12,
        MY_MELODY = 13,
        BASE_INCOMING_MELODY = 14,
        MY_MELODY_VOLUME = 15,
        BASE_INCOMING_VOLUME = 16,
        TONE_VOLUME = 17,
        ANNOUNCE_NEW_CONFERENCE_MEMBER = 18,
        AUDIO_FEEDBACK = 19,
        VP_HS_SUBSCRIBED = 20,
        VP_REGISTERING = 21,
        VP_MUTE_DEACTIVATED = 22,
        VP_COVERAGE_WARNING = 23,
        INCOMING_CALL_PRIORITY_ACTIVATED = 24,
        WEB_APP_SUPPORT_ENABLED = 25,
        VP_AUDIO_PROMPT_LEVEL = 26,
        MIC_CODEC_GAIN_OFFSET = 27,
        HEADSET_RADIO_LINK = 28,
        CALL_LED = 29,
        MUTE_LED = 30,
        BT_ENABLED = 31,
        ANSWER_ON_UNDOCK = 32,
        PARAMETER_INVALID = 0xFF,
    }

    /// <summary>
    /// Status of the call-control library. SUCCESS and API_STATUS_OK are one value, and so are
    /// COMMAND_UNSUCCESSFULL and API_COMMAND_FAILED.
    /// </summary>
    public enum UsbCcApiStatusType
    {
        SUCCESS = 0,
        API_STATUS_OK = 0,
        COMMAND_UNSUCCESSFULL = 1,
        API_COMMAND_FAILED = 1,
        MAILSIZE_WRONG = 2,
        COMMAND_VERSION_NOT_SUPPORTED = 3,
        API_CHECK_FAILED = 4,
        API_PARAMETER_INVALID = 5,
        API_SET_ID_INVALID = 6,
        API_UNKNOWN_COMMAND = 7,
        API_NO_RESPONSE = 8,
        API_BUFFER_SIZE_ERROR = 9,
        API_TIMEOUT = 10,
    }

    public enum UsbCcApiMailType : ushort
    {
        /// <summary>
        /// MIN and MAX share values with the first and last real mails, giving the range 0x5001 to
        /// 0x5004 inclusive; the interfaces use separate blocks, 0x50, 0x51 and 0x52, and
        /// configuration mails use 0x53.
        /// </summary>
        PC_USB_CC_API_MIN_COMMAND = 0x5001,
        PC_USB_CC_API_SP_COMMAND_IND = 0x5001,
        PC_USB_CC_API_SP_COMMAND_RES = 0x5002,
        PC_USB_CC_API_HS_COMMAND_REQ = 0x5003,
        PC_USB_CC_API_COMMAND_REJ = 0x5004,
        PC_USB_CC_API_MAX_COMMAND = 0x5004,
        PC_USB_CC_API_INVALID_COMMAND = 0x50FF,
    }

    /// <summary>
    /// Softphone to headset commands; the numbers are those of HeadsetCommandType.
    /// </summary>
    public enum UsbCcApiCmdSpToHsType : byte
    {
        RING_ON = 1,
        RING_OFF = 2,
        HOOK_ON = 3,
        HOOK_OFF = 4,
        MUTE_ON = 5,
        MUTE_OFF = 6,
        HOLD_ON = 7,
        HOLD_OFF = 8,
        MUSIC_ON = 9,
        MUSIC_PAUSED = 10,
        MUSIC_OFF = 11,
        PING = 12,
    }

    public enum UsbCcApiErrType : byte
    {
        UNEXPECTED_ERROR = 0,
        UNKNOWN_COMMAND = 1,
        COMMAND_VERSION_UNKNOWN = 2,
        /// <summary>
        /// MAX equals the number of error values before it.
        /// </summary>
        MAX = 3,
    }

    public enum UsbUsApiStatusType
    {
        SUCCESS = 0,
        COMMAND_UNSUCCESSFULL = 1,
        MAILSIZE_WRONG = 2,
        COMMAND_VERSION_NOT_SUPPORTED = 3,
    }

    public enum UsbUsApiMailType : ushort
    {
        PC_USB_US_API_HS_COMMAND_REQ = 0x5101,
        PC_USB_US_API_HS_COMMAND_CFM = 0x5102,
        PC_USB_US_API_COMMAND_REJ = 0x5103,
        PC_USB_US_API_INVALID_COMMAND = 0x51FF,
    }

    /// <summary>
    /// Headset status requests; the numbers are those of HeadsetStatusEventType.
    /// </summary>
    public enum UsbUsApiCmdHsToSpType : byte
    {
        MUTE_ON_REQ = 0,
        MUTE_OFF_REQ = 1,
        MAX = 2,
    }

    public enum UsbUsApiErrType : byte
    {
        UNEXPECTED_ERROR = 0,
        UNKNOWN_COMMAND = 1,
        COMMAND_VERSION_UNKNOWN = 2,
        MAX = 3,
    }

    public enum UsbPcLogApiStatusType
    {
        SUCCESS = 0,
        COMMAND_UNSUCCESSFULL = 1,
        MAILSIZE_WRONG = 2,
        COMMAND_VERSION_NOT_SUPPORTED = 3,
    }

    public enum UsbPcLogApiMailType : ushort
    {
        PC_USB_PC_LOG_API_COMMAND_CNF = 0x5201,
        PC_USB_PC_LOG_API_COMMAND_REJ = 0x5202,
        PC_USB_PC_LOG_API_SUBPACKET_LOGGING = 0x5203,
        PC_USB_PC_LOG_API_INVALID_COMMAND = 0x52FF,
    }

    public enum UsbPcLogApiCmdType : byte
    {
        /// <summary>
        /// The PC-log interface names no command here except this bound.
        /// </summary>
        MAX = 0xFF,
    }

    public enum UsbPcLogApiErrType : byte
    {
        ERR_COMMAND_VERSION_UNKNOWN = 2,
    }
}
