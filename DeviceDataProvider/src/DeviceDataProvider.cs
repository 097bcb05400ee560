using System;
using DeviceDataProvider.Properties;

namespace DeviceDataProvider
{
    public delegate void ConfigMessageHandler(object sender, ConfigMessageArgs args);
    public delegate void CallControlMessageHandler(object sender, CallControlMessageArgs args);
    public delegate void UpdateHeadsetStatusMessageHandler(object sender, UpdateHeadsetStatusMessageArgs args);
    public delegate void UsbDeviceEventHandler(object sender, UsbDeviceEventArgs args);

    public class ConfigMessageArgs : EventArgs
    {
        /// <summary>
        /// The device this message concerns; DeviceID has HasValue, so an unset id can travel in the
        /// args.
        /// </summary>
        public DeviceID deviceId;
        public ConfigMessageType hsMessage;

        /// <summary>
        /// Carries only which device changed and what kind of change, so handlers read the current
        /// state back through the provider themselves.
        /// </summary>
        public ConfigMessageArgs(DeviceID deviceId, ConfigMessageType hsMessage)
        {
            this.deviceId = deviceId;
            this.hsMessage = hsMessage;
        }

        
    }

    public class UpdateHeadsetStatusMessageArgs : EventArgs
    {
        public DeviceID deviceId;

        public HeadsetStatusEventType hsEvent;

        /// <summary>
        /// Identifies the call the mute change belongs to, matching the callId passed to the
        /// call-control methods.
        /// </summary>
        public uint callId;

        public UpdateHeadsetStatusMessageArgs(DeviceID deviceId, HeadsetStatusEventType hsEvent, uint callId)
        {
            this.deviceId = deviceId;
            this.hsEvent = hsEvent;
            this.callId = callId;
        }

        
    }

    public class CallControlMessageArgs : EventArgs
    {
        public DeviceID deviceId;

        public HeadsetEventType hsEvent;

        /// <summary>
        /// Only the four-argument constructor sets this; with the three-argument one it keeps the
        /// default, which is ApiVersionRequest, the first enum member.
        /// </summary>
        public HeadsetCommandType hsCommand;

        public uint callId;

        /// <summary>
        /// Used for events raised from the headset side, where no command is involved.
        /// </summary>
        public CallControlMessageArgs(DeviceID deviceId, HeadsetEventType hsEvent, uint callId)
        {
            this.deviceId = deviceId;
            this.hsEvent = hsEvent;
            this.callId = callId;
        }

        public CallControlMessageArgs(DeviceID deviceId, HeadsetEventType hsEvent, uint callId, HeadsetCommandType hsCommand)
        {
            this.deviceId = deviceId;
            this.hsEvent = hsEvent;
            this.callId = callId;
            this.hsCommand = hsCommand;
        }

        
    }
    public class UsbDeviceEventArgs : EventArgs
    {
        public DeviceID deviceId;
        public UsbDeviceEventArgs(DeviceID deviceId)
        {
            this.deviceId = deviceId;
        }
    }
    /// <summary>
    /// A null section or a null value inside one stands for "not read" or "leave unchanged" rather
    /// than for a real device value, so partial updates can be sent.
    /// </summary>
    public class DeviceSettings
    {
        // General Settings
        public GeneralSettings General { get; set; }

        // Audio Prompt Settings
        public AudioPromptSettings AudioPrompt { get; set; }

        // Led Settings for Sentiolert and Evoki 
        public LEDSettings LEDSettings {  get; set; }
    }

    /// <summary>
    /// Every value is nullable and starts as null so a device that lacks a feature leaves it empty
    /// and an update only touches the members that were set.
    /// </summary>
    public class GeneralSettings
    {
        // ANC
        public bool? ANC { get; set; } = null;

        // Auto Mute
        public bool? AutoMute { get; set; } = null;

        // Auto Answer
        public bool? AutoAnswer { get; set; } = null;

        // Noise Reduction
        public bool? NoiseReduction { get; set; } = null;

        // Announce New Conference Member
        public bool? AnnounceNewConferenceMember { get; set; } = null;

        // Secondary Deregister At Hookon (for Office telecommunication Act)
        public bool? SecondaryDeregisterAtHookon { get; set; } = null;

        // Power Mode
        public PowerModeType? PowerMode { get; set; } = null;

        // Base Time Format
        public BaseTimeFormat? BaseTimeFormat { get; set; } = null;

        // Power level Full Power
        public PowerLevelsType? PowerLevelsFP { get; set; } = null;

        // Audio Feedback
        public AudioFeedbackType? AudioFeedback { get; set; } = null;

        // Silent Mode
        public SilentModeType? SilentMode { get; set; } = null;

        // Silent Charging
        public SilentChargingType? SilentCharging { get; set; } = null;

        // Equalizer
        public EqualizerType? Equalizer { get; set; } = null;

        // Ringtone Base
        public RingToneType? RingToneBase { get; set; } = null;

        // Ringer Volume Base
        public int? RingerVolumeBase { get; set; } = null;

        // Tone Volume
        public ToneVolumeType? ToneVolume { get; set; } = null;

        // Active Audio Device
        public ActiveAudioDeviceType? ActiveAudioDevice { get; set; } = null;

        // EHS Settings
        public EHSSettings EHSSettings { get; set; }

        // Incoming Call Priority
        public IncomingCallPriorityType? IncomingCallPriority { get; set; } = null;

        // WebSocket App support
		 public bool? WebAppSupport { get; set; } = null;

        // Microphone Codec-Gain Offset
        public MicCodecGainOffsetType? MicCodecGainOffset { get; set; } = null;

        // ANC always on or during call
        public AncOnSettingsType? AncOnSettings { get; set; } = null;

        // Headset Radio Link
        public HeadsetRadioLinkType? HeadsetRadioLink { get; set; } = null;

        // Bluetooth
        public bool? Bluetooth { get; set; } = null;

        // Auto accept
        public bool? answerOnUndock { get; set; } = null;
    }

    /// <summary>
    /// PhoneName and SliderPosition are plain strings; an unknown name or position maps to the EHS
    /// errors in ErrorType.
    /// </summary>
    public class EHSSettings
    {
        // Ringer Volume Headset
        public int? RingerVolumeHeadset { get; set; } = null;

        // Ringtone Headset
        public RingToneType? RingToneHeadset { get; set; } = null;

        // Phone Name
        public string PhoneName { get; set; } = null;

        // Slider Position
        public string SliderPosition { get; set; } = null;
    }

    public class AudioPromptSettings
    {
        // Headset subscribed voice prompt
        public bool? HeadsetSubscribedVoicePrompt { get; set; } = null;

        // Mute deactivated voice prompt
        public bool? MuteDeactivatedVoicePrompt { get; set; } = null;

        // Registering voice prompt
        public bool? RegisteringVoicePrompt { get; set; } = null;

        // Coverage warning voice prompt
        public bool? CoverageWarningVoicePrompt { get; set; } = null;

        // Voice prompt language
        public int? VoicePromptLanguage { get; set; } = null;

        // Audio Prompt Level
        public AudioPromptLevelType? AudioPromptLevel { get; set; } = null;
    }

    public class LEDSettings
    {
        // For Evoke
        public WiredHSLED WiredHSLED { get; set; } = null;
    }

    /// <summary>
    /// Both colours null means neither LED is changed.
    /// </summary>
    public class WiredHSLED
    {
        // For Evoke

        public LedColorsType? CallLED { get; set; } = null;

        public LedColorsType? MuteLED { get; set; } = null;

    } 

    public class FirmwareInfo
    {
        public string deviceId { get; set; } = null;
        public string modelName { get; set; } = null;
        public string buildTime { get; set; } = null;
    }

    public class FirmwareUpdateStatus
    {
        public FirmwareUpdateState? state { get; set; } = null;
        /// <summary>
        /// Progress as a whole number; it stays 0 until a status has been read.
        /// </summary>
        public int percent { get; set; } = 0;
    }

    public class DeviceLite
    {
        public DeviceID deviceId { get; set; }
        public string modelName { get; set; } = null;
    }

    public class Device
    {
        public DeviceID DeviceId { get; set; }
        public string modelNameFP { get; set; } = null;
        public string modelNamePP { get; set; } = null;
        public string modelNameSpeakerphone { get; set; } = null;
        public string firmwareVersionFP { get; set; } = null;
        public string firmwareVersionPP { get; set; } = null;
        public string firmwareBuildDateFP { get; set; } = null;
        public string firmwareBuildDatePP { get; set; } = null;
        /// <summary>
        /// Defaults to None rather than null, so absence of a headset reads as None.
        /// </summary>
        public SmartReleaseHeadsetType smartReleaseHeadset { get; set; } = SmartReleaseHeadsetType.None;
        public bool? batteryCharging { get; set; } = null;
        /// <summary>
        /// Enum values are percentages, so a level can be cast to int for display.
        /// </summary>
        public BatteryLevel? batteryLevel { get; set; } = null;
    }
    public class Registration
    {
        public string modelNamePP { get; set; } = null;
        public DeviceID IPUI { get; set; }
        public bool isConnected { get; set; } = false;
        /// <summary>
        /// True only when both the connected flag is set and the IPUI holds a value; a connected
        /// record without an IPUI counts as not usable.
        /// </summary>
        public bool ConnectedAndHasIPUI()
        {
            if (isConnected == true && IPUI.HasValue)
                return true;
            else
                return false;
        }
    }

    public enum ErrorType
    {
        // Undefined.
        ERROR_UNKNOWN,
        // Device not found.
        ERROR_DEVICE_NOT_FOUND,
        // Device not responding.
        ERROR_DEVICE_NOT_RESPONDING,
        // Device removed.
        ERROR_DEVICE_REMOVED,
        // Device busy.
        ERROR_DEVICE_BUSY,
        // Config under operation is not supported by the device
        ERROR_CONFIG_API_MISMATCH,
        // Could not get current config from device.
        ERROR_GET_CONFIG_FROM_DEVICE,
        // Invalid setting name.
        ERROR_INVALID_SETTING,
        // Invalid setting value.
        ERROR_INVALID_SETTING_VALUE,
        // Command was not executed successfully
        ERROR_COMMAND_UNSUCCESSFUL,
        // Can not add path
        ERROR_FWU_PATH_ADD,
        // Can not start the update
        ERROR_FWU_START,
        // Can not stop the update
        ERROR_FWU_STOP,
        // Problems getting status
        ERROR_FWU_STATUS,
        // FWU Verification error
        ERROR_FWU_VERIFICATION_FAIL,
        // Unknown Phone Model Name in configuration XML file
        ERROR_EHS_PHONEMODEL_NOT_FOUND,
        // EHS Settings Not Set
        ERROR_EHS_SETTINGS_NOT_SET,
        // EHS Phone Name Not Found in EHS XML file
        ERROR_EHS_PHONENAME_NOT_FOUND,
        // EHS Slider Position Not Found in EHS XML file
        ERROR_EHS_SLIDER_POSITION_NOT_FOUND,
        // VP language map invalid
        ERROR_VP_LANGUAGE_MAP_INVALID,
        // VP language id not found
        ERROR_VP_LCID_NOT_FOUND,
        // VP language not found
        ERROR_VP_LANGUAGE_NOT_FOUND,
        // Error in telephony device control operation
        ERROR_CALL_CONTROL
    }

    /// <summary>
    /// Raised by provider operations; ApiErrorType classifies the failure and ApiErrorMessage is
    /// the user-facing text, while DeveloperMessage holds detail for logs.
    /// </summary>
    public class DeviceDataProviderException : Exception
    {
        public string ApiErrorMessage;
        public ErrorType ApiErrorType;
        /// <summary>
        /// Arguments for placeholders such as {0} in the localized message; null when the message
        /// has none.
        /// </summary>
        public Object[] MessageParams;
        public string DeveloperMessage;

        /// <summary>
        /// The three standard constructors leave ApiErrorType at ERROR_UNKNOWN, its first member,
        /// and the API fields null.
        /// </summary>
        public DeviceDataProviderException() { }

        public DeviceDataProviderException(string message)
            : base(message) { }

        public DeviceDataProviderException(string message, Exception inner)
            : base(message, inner) { }


        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceDataProviderException"/> class.
        /// </summary>
        public DeviceDataProviderException(string userMessage, string developerMessage, ErrorType type) : base(userMessage)
        {
            ApiErrorMessage = userMessage;
            DeveloperMessage = developerMessage;
            ApiErrorType = type;
        }

        /// <summary>
        /// The message is stored unformatted; callers format it with MessageParams when showing it.
        /// </summary>
        public DeviceDataProviderException(string userMessage, string developerMessage, ErrorType type, params Object[] args)
            : base(userMessage)
        {
            ApiErrorMessage = userMessage;
            DeveloperMessage = developerMessage;
            ApiErrorType = type;
            MessageParams = args;
        }

    }
}
