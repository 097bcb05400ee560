/*
 * Declares the byte-sized codes the headset API uses for configuration settings, device and
 * registration info, status results, call-control commands, firmware-update progress and log
 * levels. Most configuration enums share one layout: valid values count up from 0, MAX sits one
 * past the last valid value, and 0xFE and 0xFF mark UNSUPPORTED and NOT_SET. A test of the form
 * value < MAX therefore separates real settings from those two markers. Because most enums are
 * backed by byte, each value fits in one byte of a mail or native call;
 * FwuDeviceUpdateProgressAndStatus is the exception and uses the default int backing.
 */
namespace HeadsetApi
{
    /// <summary>
    /// Two modes, DURING_CALL and ALWAYS_ON; MAX = 2 is the count of valid values, not a mode
    /// itself.
    /// </summary>
    public enum ConfAncOnSettingsType : byte
    {
        DURING_CALL = 0,
        ALWAYS_ON = 1,
        MAX = 2,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    public enum ConfAudioDeviceType : byte
    {
        HEADSET = 0,
        SPEAKERPHONE = 1,
        HEADSET_AND_SPEAKERPHONE = 2,
        MAX = 3,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    public enum ConfAudioFeedbackType : byte
    {
        VOICE_PROMPTS = 0,
        BEEPS = 1,
        MAX = 2,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    /// <summary>
    /// OFF and ONCE come before the timed repeats, so codes 2 to 6 step up from 5 to 60 seconds as
    /// the member names read, and MAX = 7 ends the range.
    /// </summary>
    public enum ConfAudioPromptIntervalType : byte
    {
        OFF = 0,
        ONCE = 1,
        SEC_5 = 2,
        SEC_10 = 3,
        SEC_20 = 4,
        SEC_30 = 5,
        SEC_60 = 6,
        MAX = 7,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    public enum ConfAudioPromptlevelType : byte
    {
        SILENT = 0,
        WARNING = 1,
        STATUS = 2,
        ALL = 3,
        MAX = 4,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    /// <summary>
    /// Five menu languages numbered 0 to 4, closed by MAX = 5.
    /// </summary>
    public enum ConfBSMenuLangType : byte
    {
        ENGLISH = 0,
        DANSK = 1,
        DEUTSCH = 2,
        FRANCAIS = 3,
        ESPANOL = 4,
        MAX = 5,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    /// <summary>
    /// Unlike most setting enums here it has no MAX member, so a value &lt; MAX test cannot be
    /// used; only DISABLED and ENABLED are valid values.
    /// </summary>
    public enum ConfBaseSyncTimeType : byte
    {
        DISABLED = 0,
        ENABLED = 1,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    /// <summary>
    /// Values are percentages rather than indexes, so they are not contiguous. MAX = 101 lies just
    /// above FULL, which keeps value &lt; MAX true for every level while 0xFE and 0xFF stay
    /// outside.
    /// </summary>
    public enum ConfBatteryStatusType : byte
    {
        CRITICAL = 3,     // 3%
        LOW = 10,         // 10%
        TWENTY = 30,      // 30%
        FORTY = 50,       // 50%
        SIXTY = 70,       // 70%
        EIGHTY = 90,      // 90%
        FULL = 100,       // 100%
        MAX = 101,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    public enum ConfBoolType : byte
    {
        OFF = 0,
        ON = 1,
        MAX = 2,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    /// <summary>
    /// LINE_DEBUG = 253 lies outside the 0..MAX range and below the two markers, so it fails a
    /// value &lt; MAX test just as they do.
    /// </summary>
    public enum ConfEhsProtocolType : byte
    {
        DHSG = 0,
        EA40 = 1,
        AEHS = 2,
        YEHS = 3,
        DIP = 4,
        JUART = 5,
        MAX = 6,
        LINE_DEBUG = 253,
        UNSUPPORTED = 254,
        NOT_SET = 255,
    }

    public enum ConfEqualizerType : byte
    {
        NORMAL = 0,
        BASS = 1,
        TREBLE = 2,
        MAX = 3,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    /// <summary>
    /// Codes rise as gain falls, one step per 3 dB, with SET_0dB in the middle at 2; for example
    /// code 3 is DEC_3dB and code 4 is DEC_6dB.
    /// </summary>
    public enum ConfMicCodecGainOffsetType : byte
    {
        INC_6dB = 0,
        INC_3dB = 1,
        SET_0dB = 2,
        DEC_3dB = 3,
        DEC_6dB = 4,
        MAX = 5,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    public enum ConfHeadsetRadioLinkType : byte
    {
        DURING_CALL = 0,
        ALWAYS_ACTIVE = 1,
        MAX = 2,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    /// <summary>
    /// OFF = 0 shares one numbering with the seven colours, so 0 means no light rather than a
    /// colour.
    /// </summary>
    public enum ConfLedColorsType : byte
    {
        OFF = 0,
        WHITE = 1,
        YELLOW = 2,
        ORANGE = 3,
        RED = 4,
        GREEN = 5,
        BLUE = 6,
        PURPLE = 7,
        MAX = 8,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    /// <summary>
    /// LVL_n is stored as n, from LVL_0 = 0 to LVL_6 = 6, with MAX = 7.
    /// </summary>
    public enum ConfPowerLevelsType : byte
    {
        LVL_0 = 0,
        LVL_1 = 1,
        LVL_2 = 2,
        LVL_3 = 3,
        LVL_4 = 4,
        LVL_5 = 5,
        LVL_6 = 6,
        MAX = 7,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    /// <summary>
    /// AUTO is a value of its own, not a combination of EHS and USB.
    /// </summary>
    public enum ConfLineInterfaceType : byte
    {
        NONE = 0,
        EHS = 1,
        USB = 2,
        AUTO = 3,    // Default automatic selection
        MAX = 4,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }
    public enum ConfPowerModeType : byte
    {
        NORMAL = 0,
        ECO = 1,
        MUSIC = 2,
        SWB = 3,
        MAX = 4,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    /// <summary>
    /// Every member carries the RITY_INCOMING_CALL_ prefix, including the MAX and marker entries,
    /// which otherwise follow the common layout.
    /// </summary>
    public enum ConfPrioIncCallType : byte
    {
        RITY_INCOMING_CALL_USB = 0,
        RITY_INCOMING_CALL_BT = 1,
        RITY_INCOMING_CALL_MAX = 2,
        RITY_INCOMING_CALL_UNSUPPORTED = 0xFE,
        RITY_INCOMING_CALL_NOT_SET = 0xFF,
    }

    /// <summary>
    /// Tones are numbered from 0, so RINGTONE_n is stored as n - 1; for example RINGTONE_3 is 2.
    /// </summary>
    public enum ConfRingToneType : byte
    {
        RINGTONE_1 = 0,
        RINGTONE_2 = 1,
        RINGTONE_3 = 2,
        RINGTONE_4 = 3,
        RINGTONE_5 = 4,
        MAX = 5,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    /// <summary>
    /// ConfSilentChargingType and ConfSilentModeType use the same numbering, SILENT = 0 and NORMAL
    /// = 1.
    /// </summary>
    public enum ConfSilentChargingType : byte
    {
        SILENT = 0,
        NORMAL = 1,
        MAX = 2,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    public enum ConfSilentModeType : byte
    {
        SILENT = 0,
        NORMAL = 1,
        MAX = 2,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    /// <summary>
    /// DISCONNECTED and CONNECTED come before MONO and STEREO in one sequence, so a single value
    /// holds either a link state or a channel mode.
    /// </summary>
    public enum ConfSrHsType : byte
    {
        DISCONNECTED = 0,
        CONNECTED = 1,
        MONO = 2,
        STEREO = 3,
        MAX = 4,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    /// <summary>
    /// Bit 1 of the code selects the 24-hour forms (2 and 3), and bit 0 selects the ZERO variant (1
    /// and 3).
    /// </summary>
    public enum ConfTimeFormatType : byte
    {
        AMPM_NOZERO = 0,
        AMPM_ZERO = 1,
        HOUR_24_NOZERO = 2,
        HOUR_24_ZERO = 3,
        MAX = 4,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }
    /// <summary>
    /// OFF is 2 here, not 0 as in ConfBoolType and ConfLedColorsType.
    /// </summary>
    public enum ConfToneProtectionType : byte
    {
        OFFICE = 0,
        QUIET = 1,
        OFF = 2,
        MAX = 3,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }
    public enum ConfToneVolumeType : byte
    {
        LOW = 0,
        NORMAL = 1,
        HIGH = 2,
        MAX = 3,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    /// <summary>
    /// Has no MAX and no 0xFE marker; OS_UNKNOWN = 3 is a real value, while OS_NOT_SET = 0xFF marks
    /// an unset one.
    /// </summary>
    public enum ConfToolOsType : byte
    {
        OS_WINDOWS = 0,
        OS_MACOS = 1,
        OS_LINUX = 2,
        OS_UNKNOWN = 3,
        OS_NOT_SET = 0xFF,
    }

    public enum ConfUsbApiType : byte
    {
        HID = 0,
        HS = 1,
        AUTO_DETECT = 2,
        MAX = 3,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    /// <summary>
    /// Volume steps are numbered from 0, so VOL_n is stored as n - 1; VOL_4 is 3 and MAX = 6.
    /// </summary>
    public enum ConfVolumeType : byte
    {
        VOL_1 = 0,
        VOL_2 = 1,
        VOL_3 = 2,
        VOL_4 = 3,
        VOL_5 = 4,
        VOL_6 = 5,
        MAX = 6,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF
    }

    public enum ConfDateFormatType : byte
    {
        EU = 0,
        US = 1,
        SP1 = 2,
        SP2 = 3,
        SP3 = 4,
        SP4 = 5,
        MAX = 6,
        UNSUPPORTED = 0xFE,
        NOT_SET = 0xFF,
    }

    /// <summary>
    /// Device model codes run from 0 to 24 in no numeric order of the model numbers. UNKNOWN = 25
    /// follows them, and 0xFF means NO_DEVICE rather than NOT_SET.
    /// </summary>
    public enum ConfDeviceType : byte
    {
        ALVOVIK_7113 = 0,
        ALVOVIK_7114 = 1,
        ALVOVIK_7133 = 2,
        ALVOVIK_7134 = 3,
        ALVOVIK_7143 = 4,
        ALVOVIK_7144 = 5,
        ALVOVIK_7153 = 6,
        ALVOVIK_7231 = 7,
        ALVOVIK_7232 = 8,
        ALVOVIK_7241 = 9,
        ALVOVIK_7242 = 10,
        ALVOVIK_7431 = 11,
        ALVOVIK_7441 = 12,
        ALVOVIK_7451 = 13,
        ALVOVIK_7452 = 14,
        ALVOVIK_7116 = 15,
        ALVOVIK_7136 = 16,
        ALVOVIK_7146 = 17,
        ALVOVIK_7251 = 18,
        ALVOVIK_7252 = 19,
        ALVOVIK_3740 = 20,
        ALVOVIK_3741 = 21,
        ALVOVIK_3740PP = 22,
        ALVOVIK_3741PP = 23,
        ALVOVIK_7254 = 24,
        UNKNOWN = 25,
        UNSUPPORTED = 0xFE,
        NO_DEVICE = 0xFF,
    }

    /// <summary>
    /// One known model at 0, UNKNOWN = 1 and NO_DEVICE = 0xFF; there is no UNSUPPORTED member.
    /// </summary>
    public enum ConfSpeakerphoneType : byte
    {
        GALDEVIA_B169 = 0,
        UNKNOWN = 1,
        NO_DEVICE = 0xFF,
    }

    /// <summary>
    /// The wired and wireless groups each list version, branch, build date and device type in the
    /// same order, four apart (FW_VERSION_WIRED = 3, FW_VERSION_WIRELESS = 7). NO_SETTINGS = 20
    /// equals the number of entries before it.
    /// </summary>
    public enum ConfDeviceInfoType : byte
    {
        EHS_PHONE_MODEL = 0,
        EHS_SIZE_OF_EHS_SETTINGS = 1,
        EHS_SIZE_OF_EHS_AUDIO_SETTINGS = 2,
        FW_VERSION_WIRED = 3,
        FW_BRANCH_WIRED = 4,
        FW_BUILDDATE_WIRED = 5,
        DEVICE_TYPE_WIRED = 6,
        FW_VERSION_WIRELESS = 7,
        FW_BRANCH_WIRELESS = 8,
        FW_BUILDDATE_WIRELESS = 9,
        DEVICE_TYPE_WIRELESS = 10,
        NO_LANGUAGE_IDS = 11,
        LANGUAGE_IDENTIFIERS = 12,
        SR_COMBO_BOX = 13,
        SR_HEADSET = 14,
        SPEAKERPHONE = 15,
        MMI_PROVIDER = 16,
        SYS_PROVIDER = 17,
        BATTERY_CHARGING = 18,
        BATTERY_LEVEL = 19,
        NO_SETTINGS = 20,
    }

    /// <summary>
    /// NO_SETTINGS = 4 equals the number of entries before it, as in ConfDeviceInfoType.
    /// </summary>
    public enum ConfRegistrationInfoType : byte
    {
        NUM_REGISTRATIONS = 0,
        DEVICE_ID = 1,
        IPUI = 2,
        CONNECTION_STATE = 3,
        NO_SETTINGS = 4,
    }

    /// <summary>
    /// Result codes are sparse, with gaps between them, so they cannot serve as array indexes;
    /// RSS_MAX = 255 is the largest byte value.
    /// </summary>
    public enum RsStatusType : byte
    {
        RSS_SUCCESS = 0,
        RSS_BAD_ARGUMENTS = 2,
        RSS_NO_DEVICE = 9,
        RSS_NOT_READY = 12,
        RSS_PENDING = 17,
        RSS_BUSY = 18,
        RSS_NO_CAPABILITY = 30,
        RSS_UNKNOWN = 36,
        RSS_BLOCKED = 37,
        RSS_MAX = 255,
    }

    public enum UsbCcApiCallBackType : byte
    {
        MMI_REQUEST_FROM_HS = 0,
        CMD_RESPONSE = 1,
        CMD_REJECT = 2,
    }
    /// <summary>
    /// This set and UsbCcApiCmdHsToSpType number their shared requests differently. For example
    /// HOOK_ON_REQ is 1 here and 0 there, so a value of one cannot be cast to the other; START_REQ
    /// exists only in this set.
    /// </summary>
    public enum UsbCcApiCmdDpToPpType : byte
    {
        START_REQ = 0,
        HOOK_ON_REQ = 1,
        HOOK_OFF_REQ = 2,
        REJECT_REQ = 3,
        HOLD_REQ = 4,
        RETRIEVE_REQ = 5,
        HOLD_ACCEPT_REQ = 6,
        END_ACCEPT_REQ = 7,
        CALL_SWAP_REQ = 8,
        DIAL_KEY_REQ = 9,
        CONFERENCE_REQ = 10,
        MAX = 11
    }

    public enum UsbCcApiCmdHsToSpType : byte
    {
        HOOK_ON_REQ = 0,
        HOOK_OFF_REQ = 1,
        REJECT_REQ = 2,
        HOLD_REQ = 3,
        RETRIEVE_REQ = 4,
        HOLD_ACCEPT_REQ = 5,
        END_ACCEPT_REQ = 6,
        CALL_SWAP_REQ = 7,
        REDIAL_REQ = 8,
        MUTE_ON_REQ = 9,
        MUTE_OFF_REQ = 10,
        IGNORE_REQ = 11,
        PING_REQ = 12,
        MAX = 13
    }

    /// <summary>
    /// Values run in the order IDLE, CHECKING, WRITING, VERIFYING, ERASING, with PS_MAX = 5 one
    /// past the last state.
    /// </summary>
    public enum FwuDeviceProgressType : byte
    {
        PS_IDLE = 0,
        PS_CHECKING = 1,
        PS_WRITING = 2,
        PS_VERIFYING = 3,
        PS_ERASING = 4,
        PS_MAX = 5
    }

    /// <summary>
    /// Has no MAX or marker members; DS_CONFIG_ERROR = 10 is the last code.
    /// </summary>
    public enum FwuDeviceStatusType : byte
    {
        DS_UP_TO_DATE = 0,
        DS_NO_FILES_FOUND = 1,
        DS_NO_FILES_MATCHING = 2,
        DS_UPDATE_PENDING = 3,
        DS_UPDATE_IN_PROGRESS = 4,
        DS_NO_DEVICE = 5,
        DS_NO_RESPONSE = 6,
        DS_UNKNOWN = 7,
        DS_NO_CAPABILITY = 8,
        DS_BLOCKED = 9,
        DS_CONFIG_ERROR = 10
    }

    /// <summary>
    /// Uses the default int backing, unlike the byte enums here, and merges progress and status
    /// names into one list starting at Unexpected = 0. Restarting, VerificationError and
    /// TimeoutError have no counterpart in the two byte enums above.
    /// </summary>
    public enum FwuDeviceUpdateProgressAndStatus
    {
        Unexpected = 0,
        Unknown = 1,
        UpdatePending = 2,
        Checking = 3,
        Erasing = 4,
        Writing = 5,
        Verifying = 6,
        Restarting = 7,
        UpToDate = 8,
        NoFilesFound = 9,
        NoFilesMatching = 10,
        NoResponse = 11,
        NoCapability = 12,
        Blocked = 13,
        ConfigurationError = 14,
        VerificationError = 15,
        TimeoutError = 16,
    }

    /// <summary>
    /// Backed by ushort so each value holds a full 16-bit mail primitive identifier; with no access
    /// modifier it is internal to the assembly.
    /// </summary>
    enum FwuMailPrimitiveType : ushort
    {
        FP_TO_PC_API_FWU_COMPLETE_IND = 0x4f0b,
        FP_TO_PC_API_FWU_STATUS_IND = 0x4f0c,

        BASE_TO_PC_FWU_PP_STATUS = 0x9aa2,
        BASE_TO_PC_FWU_PP_PROGRESS = 0x9aa3
    }
    /// <summary>
    /// Values rise from LVL_TRACE = 0 to LVL_ERROR = 4, with LVL_MAX one past the last level.
    /// </summary>
    public enum LoggerTraceLevelType : byte
    {
        LVL_TRACE = 0,
        LVL_DEBUG = 1,
        LVL_INFO = 2,
        LVL_WARN = 3,
        LVL_ERROR = 4,
        LVL_MAX = 5
    }
}
