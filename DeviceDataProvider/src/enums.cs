/*
 * Defines the enumerations used by the settings, device, firmware and message types. Most are
 * plain ordinals counted from 0. SmartReleaseHeadsetType and BatteryLevel assign explicit values
 * instead.
 */
namespace DeviceDataProvider
{
    //
    // Summary:
    //     Types of active audio endpoints
    public enum AudioDeviceType
    {
        //
        // Summary:
        //     Playback audio endpoint type
        PlaybackDevice,
        //
        // Summary:
        //     Recording audio endpoint type
        RecordingDevice
    }

    public enum PowerModeType
    {
        Normal,
        Eco,
        Music,
        SuperWideband
    }

    public enum ToneProtectionType
    {
        Office,
        Quiet,
        Off
    }

    public enum BaseTimeFormat
    {
        AmPmNoZero,
        AmPm,
        Hour24NoZero,
        Hour24
    }

    public enum PowerLevelsType
    {
        Adaptive,
        Level_1,
        Level_2,
        Level_3,
        Level_4,
        Level_5,
        Level_6
    }

    public enum AudioFeedbackType
    {
        VoicePrompts,
        Beeps
    }

    /// <summary>
    /// Explicit values 0 to 2; None is the default for Device.smartReleaseHeadset.
    /// </summary>
    public enum SmartReleaseHeadsetType
    {
        None = 0,
        Mono = 1,
        Stereo = 2
    }

    /// <summary>
    /// SilentModeType and SilentChargingType share member names but are distinct types, so one
    /// cannot be assigned to the other without a cast.
    /// </summary>
    public enum SilentModeType
    {
        Silent,
        Normal
    }

    public enum SilentChargingType
    {
        Silent,
        Normal
    }

    public enum EqualizerType
    {
        Normal,
        Bass,
        Treble
    }

    public enum RingToneType
    {
        Ringtone_1,
        Ringtone_2,
        Ringtone_3,
        Ringtone_4,
        Ringtone_5
    }

    public enum ToneVolumeType
    {
        Low,
        Normal,
        High
    }

    public enum ActiveAudioDeviceType
    {
        Headset,
        Speakerphone,
        HeadsetAndSpeakerphone
    }

    public enum IncomingCallPriorityType
    {
        USB,
        BT
    }
    /// <summary>
    /// Ordinals rise as the offset falls: INC_6dB is 0, SET_0dB is 2 and DEC_6dB is 4.
    /// </summary>
    public enum MicCodecGainOffsetType
    {
        INC_6dB,
        INC_3dB,
        SET_0dB,
        DEC_3dB,
        DEC_6dB
    }
    public enum AncOnSettingsType
    {
        DuringCall,
        AlwaysOn,
    }
    public enum HeadsetRadioLinkType
    {
        DuringCall,
        AlwaysActive,
    }
    /// <summary>
    /// FirmwareUpdateStatus holds this as nullable, so a missing state is distinct from Unknown,
    /// which is the 0 value.
    /// </summary>
    public enum FirmwareUpdateState
    {
        Unknown,
        UpdatePending,
        Checking,
        Erasing,
        Writing,
        Verifying,
        DeviceRestarting,
        UpToDate
    }

    /// <summary>
    /// Names differ from values: Twenty is 30, Forty is 50 and Eighty is 90. Casting to int gives
    /// the value, and an int outside the list, such as 20, casts to an unnamed BatteryLevel.
    /// </summary>
    public enum BatteryLevel
    {
        Critical = 3,
        Low = 10,
        Twenty = 30,
        Forty = 50,
        Sixty = 70,
        Eighty = 90,
        Full = 100
    }

    public enum LedColorsType
    {
        Off,
        White,
        Yellow,
        Orange,
        Red,
        Green,
        Blue,
        Purple
    }
	
    /// <summary>
    /// Travels in ConfigMessageArgs.hsMessage together with the device id.
    /// </summary>
    public enum ConfigMessageType
	{
		SmartReleaseStatus,
        WirelessHeadsetStatus,
        RegistrationsStatus,
        SyncTimeDateRequest,
        ConfigSettingChanged,
        BatteryChargeStatusUpdated
	}

    /// <summary>
    /// Carried in UpdateHeadsetStatusMessageArgs and covers only the two mute states.
    /// </summary>
    public enum HeadsetStatusEventType
    {
        MuteOn,
        MuteOff
    }
    /// <summary>
    /// Carried in CallControlMessageArgs.hsEvent. HeadsetCommandType fills hsCommand only through
    /// the four-argument constructor.
    /// </summary>
    public enum HeadsetEventType
    {
        HookOn,
        HookOff,
        Reject,
        Hold,
        Unhold,
        HoldAndAccept,
        EndAndAccept,
        CallSwap,
        Redial,
        MuteOn,
        MuteOff,
        Ignore,
        CommandAccepted,
        CommandRejected
    }

    public enum HeadsetCommandType
    {
        ApiVersionRequest,
        RingOn,
        RingOff,
        HookOn,
        HookOff,
        MuteOn,
        MuteOff,
        Hold,
        Unhold,
        MusicOn,
        MusicPaused,
        MusicOff
    }
    public enum AudioPromptLevelType
    {
        Silent,
        Warning,
        Status,
        All
    }
}
