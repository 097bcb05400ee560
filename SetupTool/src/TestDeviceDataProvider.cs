/*
 * Serves a fixed, in-memory set of devices and their settings through IDeviceDataProvider and
 * simulates device activity. TestDevices holds the devices, TestDevicesSettings holds their
 * settings, and UnplugedDevices hides entries: GetDevices, GetDevice and every lookup built on
 * them skip unplugged IDs. Plugging and unplugging, restart, smart-release changes and clearing
 * registrations change this shared state and raise the matching events. Several of them run the
 * later part through un-awaited delayed tasks, so their events arrive after the public call has
 * returned. A timer started in the constructor sets a USB error status on one device and then
 * stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using DeviceDataProvider;
using SetupTool.Models;
namespace SetupTool
{
    public class TestDeviceDataProvider : IDeviceDataProvider
    {
        /// <summary>
        /// Repeating timer. Its Elapsed handler runs on a thread-pool thread because no
        /// SynchronizingObject is set, so OnConfigMessage subscribers are called off the caller's
        /// thread.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Single slot holding the secondary-device fields saved by ClearRegistrations. A non-null
        /// value means a device is currently in the cleared state. The slot is shared by all
        /// devices, not kept per device.
        /// </summary>
        private Device deviceWithRegistrations = null;
        /// <summary>
        /// Settings sections saved together with deviceWithRegistrations. Both are set in the same
        /// branch and cleared in the same branch, so they are always either both null or both set.
        /// </summary>
        private DeviceSettings deviceWithRegistrationSettings = null;


        public TestDeviceDataProvider()
        {
            // The timer is started here with a 3000 ms interval and the default AutoReset, so
            // Timer_Elapsed keeps firing every 3 s until it stops itself.
            timer = new System.Timers.Timer();
            timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
            timer.Interval = 3000;
            timer.Start();
        }

        /// <summary>
        /// Looks up device 2739000205 through GetDevice, so an unplugged device returns null. In
        /// that case nothing happens and the timer tries again 3 s later. Once the device is found,
        /// its UsbStatus is set to error code 3, a ConfigSettingChanged message is raised and the
        /// timer stops, so this happens at most once.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The "as" cast yields null for entries that are plain Device rather than
            // DeviceExtended. That is another reason the branch below can be skipped.
            DeviceExtended d = GetDevice(DeviceID.FromSerialNumber("2739000205")) as DeviceExtended;
            if (d != null)
            {
                d.UsbStatus = new SetupTool.Models.USBStatus { ErrorCode = 3 };
                OnConfigMessage?.Invoke(this, new ConfigMessageArgs(d.DeviceId, ConfigMessageType.ConfigSettingChanged));
                timer.Stop();
            }
        }

        /// <summary>
        /// IDs treated as unplugged. It starts with one ID and is changed only by PlugInDevice and
        /// UnplugDevice.
        /// </summary>
        private readonly List<DeviceID> UnplugedDevices = new List<DeviceID> { DeviceID.FromSerialNumber("23425783475") };
        /// <summary>
        /// Only one updater exists for the whole provider. It stays null until StartFirmwareUpdate
        /// runs, and until then the status, stop and complete calls throw
        /// DeviceDataProviderException.
        /// </summary>
        private TestFirmwareUpdator fwUpdator;

        /// <summary>
        /// Public and mutable. GetDevices returns these same objects, so any change made through a
        /// returned Device, such as the PP fields cleared in ClearRegistrations, changes this list.
        /// Only the DeviceExtended entries can receive the USB status set by Timer_Elapsed.
        /// </summary>
        public List<Device> TestDevices = new List<Device> {
            new DeviceExtended {modelNameFP = "7451", modelNamePP = "7242",DeviceId = DeviceID.FromSerialNumber("2739000205"), firmwareVersionFP = "323.20", firmwareVersionPP ="71.1", firmwareBuildDateFP = "2018-03-27 00:23", firmwareBuildDatePP = "2018-03-27 00:23"},
            new DeviceExtended {modelNameFP = "7431", modelNamePP = "7231",DeviceId = DeviceID.FromSerialNumber("9739000205"), firmwareVersionFP = "71.1",firmwareVersionPP = "323.20", firmwareBuildDateFP = "2018-03-27 00:23", firmwareBuildDatePP = "2018-03-27 00:23"},
            new Device {modelNameFP = "7113", DeviceId = DeviceID.FromSerialNumber("1749000297"), firmwareVersionFP = "71.2", firmwareBuildDateFP = "2018-03-27 00:23"},
            new DeviceExtended {modelNameFP = "3740",modelNamePP = "7252", modelNameSpeakerphone = "B169", DeviceId = DeviceID.FromSerialNumber("1739000305PPCCCC"), firmwareVersionFP = "71.0", firmwareVersionPP="70.0", firmwareBuildDateFP = "2018-03-27 00:23", firmwareBuildDatePP = "2018-03-27 00:23",NewFirmwareVersionPP = "72.0",NewFirmwareVersionFP = "72.0",NewFirmwareVersionPPUrl="test",NewFirmwareVersionFPUrl="test" },
            new Device {modelNameFP = "7114", DeviceId = DeviceID.FromSerialNumber("711400F10E"), firmwareVersionFP = "71.0",firmwareBuildDateFP = "2018-03-27 00:23"},
            new Device {modelNameFP = "7146", smartReleaseHeadset = SmartReleaseHeadsetType.Mono,  DeviceId = DeviceID.FromSerialNumber("714600F10E"), firmwareVersionFP = "71.0", firmwareBuildDateFP = "2018-03-27 00:23"},
            new Device { DeviceId = DeviceID.FromSerialNumber("71140FF10E12"), modelNameFP = "7114", firmwareVersionFP = "1234.5678", firmwareBuildDateFP = "2018-08-23 11:55"},
            new Device { DeviceId = DeviceID.FromSerialNumber("007146013A"), modelNameFP = "7146", firmwareVersionFP = "0.0", firmwareBuildDateFP = "2018-08-31 11:46", smartReleaseHeadset = SmartReleaseHeadsetType.None},
            new Device { DeviceId = DeviceID.FromSerialNumber("0071161234"), modelNameFP = "7116", firmwareVersionFP = "0.0", firmwareBuildDateFP = "2018-08-31 11:46", smartReleaseHeadset = SmartReleaseHeadsetType.None},
            new Device { DeviceId = DeviceID.FromSerialNumber("71XXZZZZYYMMDDAAAAAAAAVPB4Mm"), modelNameFP="7136", firmwareVersionFP = "10.4", firmwareBuildDateFP = "2018-08-31 11:46", smartReleaseHeadset = SmartReleaseHeadsetType.None },
            new DeviceExtended { modelNameFP = "3741pp", DeviceId = DeviceID.FromSerialNumber("234257834752322"), firmwareVersionFP = "90.1", firmwareBuildDateFP = "2019-03-27 00:23"}
        };

        /// <summary>
        /// Settings keyed by DeviceID. GetSettings returns the stored instance itself, so callers
        /// that change it change this entry. A device with no key here gets a fresh, empty
        /// DeviceSettings that is not stored.
        /// </summary>
        private readonly Dictionary<DeviceID, DeviceSettings> TestDevicesSettings = new Dictionary<DeviceID, DeviceSettings>
        {
            {
                DeviceID.FromSerialNumber("1749000297"),
                new DeviceSettings {
                    LEDSettings =  new LEDSettings{
                        WiredHSLED = new WiredHSLED {
                            CallLED = LedColorsType.Off,
                            MuteLED = LedColorsType.Off
                        }
                    }
                }
            },

            {
                DeviceID.FromSerialNumber("711400F10E"),
                new DeviceSettings {
                    LEDSettings = new LEDSettings{
                        WiredHSLED = new WiredHSLED {
                            CallLED = LedColorsType.Off,
                            MuteLED = LedColorsType.Off
                        }
                    }
                }
            },

            {
                DeviceID.FromSerialNumber("2739000205"),
                new DeviceSettings {
                    General = new GeneralSettings {
                        SecondaryDeregisterAtHookon = false,
                        PowerLevelsFP = PowerLevelsType.Adaptive,
                        SilentCharging = SilentChargingType.Normal,
                        Equalizer = EqualizerType.Normal,
                        RingToneBase = RingToneType.Ringtone_2,
                        SilentMode = SilentModeType.Silent,
                        RingerVolumeBase = 3,
                        ToneVolume = ToneVolumeType.Low,
                        EHSSettings = new EHSSettings {
                            RingToneHeadset = RingToneType.Ringtone_1,
                            RingerVolumeHeadset = 3,
                            PhoneName = "Mitel 6869i VoIP Phone",
                            SliderPosition = "A"
                        },
                        AnnounceNewConferenceMember = true,
                        Bluetooth = false,
                        answerOnUndock = false,
                    },
                    AudioPrompt = new AudioPromptSettings {
                        HeadsetSubscribedVoicePrompt = true,
                        MuteDeactivatedVoicePrompt = true,
                        VoicePromptLanguage = 1030,
                        CoverageWarningVoicePrompt = false,
                        RegisteringVoicePrompt = true
                    }
                }
            },
            {
                DeviceID.FromSerialNumber("1739000305"),
                new DeviceSettings {
                    General = new GeneralSettings {
                        AutoMute = false,
                        AutoAnswer = true,
                        SecondaryDeregisterAtHookon = true,
                        PowerMode = PowerModeType.Normal,
                        BaseTimeFormat = BaseTimeFormat.Hour24NoZero,
                        PowerLevelsFP = PowerLevelsType.Level_6,
                        ActiveAudioDevice = ActiveAudioDeviceType.HeadsetAndSpeakerphone,
                        ANC = false,
                        NoiseReduction = true,
                        SilentCharging = SilentChargingType.Normal,
                        Equalizer = EqualizerType.Normal,
                        RingToneBase = RingToneType.Ringtone_1,
                        SilentMode = SilentModeType.Normal,
                        RingerVolumeBase = 1,
                        ToneVolume = ToneVolumeType.Low,
                        EHSSettings = new EHSSettings {
                            RingerVolumeHeadset = 1,
                            RingToneHeadset = RingToneType.Ringtone_1,
                            PhoneName = "Test_Full",
                            SliderPosition = "-"
                        },
                        AudioFeedback = AudioFeedbackType.Beeps,
                        AnnounceNewConferenceMember = true,
                        IncomingCallPriority = IncomingCallPriorityType.USB,
                        answerOnUndock = false,
                    },
                    AudioPrompt = new AudioPromptSettings {
                        HeadsetSubscribedVoicePrompt = true,
                        MuteDeactivatedVoicePrompt = true,
                        RegisteringVoicePrompt = true,
                        CoverageWarningVoicePrompt = false,
                        VoicePromptLanguage = 1030
                    },
                    LEDSettings =  new LEDSettings{
                        WiredHSLED = new WiredHSLED {
                            CallLED = LedColorsType.Off,
                            MuteLED = LedColorsType.Off
                        }
                    }
                }
            },
            {
                DeviceID.FromSerialNumber("9739000205"),
                new DeviceSettings {
                    General = new GeneralSettings {
                        AutoAnswer = true,
                        PowerLevelsFP = PowerLevelsType.Level_1,
                        SecondaryDeregisterAtHookon = true,
                        Equalizer = EqualizerType.Normal,
                        NoiseReduction = true,
                        SilentMode = SilentModeType.Silent,
                        RingerVolumeBase = 1,
                        RingToneBase = RingToneType.Ringtone_1,
                        SilentCharging = SilentChargingType.Normal,
                        ToneVolume = ToneVolumeType.High,
                        EHSSettings = new EHSSettings {
                            RingerVolumeHeadset = 1,
                            RingToneHeadset = RingToneType.Ringtone_1,
                            PhoneName = "Mitel 6869i VoIP Phone",
                            SliderPosition = "A"
                        },
                        AudioFeedback = AudioFeedbackType.Beeps,
                        AnnounceNewConferenceMember = true
                    },
                    AudioPrompt = new AudioPromptSettings {
                        HeadsetSubscribedVoicePrompt = true,
                        MuteDeactivatedVoicePrompt = true,
                        VoicePromptLanguage = 1030
                    },
                    LEDSettings =  new LEDSettings{
                        WiredHSLED = new WiredHSLED {
                            CallLED = LedColorsType.Off,
                            MuteLED = LedColorsType.Off
                        }
                    }
                }
            },
            {
                DeviceID.FromSerialNumber("23425783475"),
                new DeviceSettings {
                    General = new GeneralSettings {
                        AutoAnswer = true,
                        PowerLevelsFP = PowerLevelsType.Level_1,
                        SecondaryDeregisterAtHookon = true,
                        Equalizer = EqualizerType.Bass,
                        NoiseReduction = true,
                        SilentMode = SilentModeType.Silent,
                        RingerVolumeBase = 1,
                        RingToneBase = RingToneType.Ringtone_1,
                        SilentCharging = SilentChargingType.Normal,
                        ToneVolume = ToneVolumeType.High,
                        EHSSettings = new EHSSettings {
                            RingerVolumeHeadset = 1,
                            RingToneHeadset = RingToneType.Ringtone_1,
                            PhoneName = "Mitel 6869i VoIP Phone",
                            SliderPosition = "A"
                        },
                        AnnounceNewConferenceMember = true,
                        AudioFeedback = AudioFeedbackType.Beeps
                    },
                    AudioPrompt = new AudioPromptSettings {
                        HeadsetSubscribedVoicePrompt = true,
                        MuteDeactivatedVoicePrompt = true,
                        VoicePromptLanguage = 1030
                    },
                    LEDSettings =  new LEDSettings{
                        WiredHSLED = new WiredHSLED {
                            CallLED = LedColorsType.Off,
                            MuteLED = LedColorsType.Off
                        }
                    }
                }
            },
            {
                DeviceID.FromSerialNumber("007146013A"),
                new DeviceSettings
                {
                    General = new GeneralSettings
                    {
                        ToneVolume = ToneVolumeType.Low
                    }
                }

            }
        };

        public event CallControlMessageHandler OnCallControlMessage;
        /// <summary>
        /// OnDeviceInserted and OnDeviceRemoved are raised only when a device actually changes
        /// state. Repeated plug-in or unplug calls for the same ID raise nothing.
        /// </summary>
        public event UsbDeviceEventHandler OnDeviceInserted;
        public event UsbDeviceEventHandler OnDeviceRemoved;
        public event ConfigMessageHandler OnConfigMessage;
        public event UpdateHeadsetStatusMessageHandler OnUpdateHeadsetStatusMessage;

        /// <summary>
        /// Returns true for any ID not in UnplugedDevices, including IDs that have no entry in
        /// TestDevices.
        /// </summary>
        public bool IsDevicePluggedIn(DeviceID deviceId)
        {
            return !UnplugedDevices.Contains(deviceId);
        }

        /// <summary>
        /// Does nothing unless the ID is currently unplugged. After the ID is removed from the
        /// list, GetDevice can find the device again, which is why the removal has to come first.
        /// </summary>
        public void PlugInDevice(DeviceID deviceId)
        {
            if (UnplugedDevices.Contains(deviceId))
            {
                UnplugedDevices.Remove(deviceId);
                Device dev = GetDevice(deviceId);
                // Simulates the smart-release headset reattaching. The type is first cleared to
                // None, then the saved type is restored 100 ms later. Because of this, the
                // insert event is raised while no headset is attached, and the config message
                // follows afterwards.
                if (dev.smartReleaseHeadset != SmartReleaseHeadsetType.None)
                {
                    SmartReleaseHeadsetType smartReleaseHeadset = dev.smartReleaseHeadset;
                    dev.smartReleaseHeadset = SmartReleaseHeadsetType.None;
                    AttachToComboxWithTimeout(dev, smartReleaseHeadset);
                }
                // Raised synchronously, before the 100 ms task started above has restored the
                // headset type.
                OnDeviceInserted?.Invoke(this, new UsbDeviceEventArgs(deviceId));
            }
        }

        /// <summary>
        /// The answer depends only on modelNameFP matching one of three model strings. An unplugged
        /// or unknown ID gives false, because GetDevice returns null for it.
        /// </summary>
        public bool IsSmartRelease(DeviceID deviceId)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                if (device.modelNameFP == "7116" || device.modelNameFP == "7136" || device.modelNameFP == "7146") return true;
            }
            return false;
        }

        /// <summary>
        /// Cycles the headset type None -&gt; Mono -&gt; Stereo -&gt;
        /// None. Any other value also goes to None. The new value appears only
        /// after the 100 ms delay.
        /// </summary>
        public void ToggleSR(DeviceID deviceId)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                SmartReleaseHeadsetType sr = device.smartReleaseHeadset;
                if (sr == SmartReleaseHeadsetType.None){ sr = SmartReleaseHeadsetType.Mono; }
                else if (sr == SmartReleaseHeadsetType.Mono) { sr = SmartReleaseHeadsetType.Stereo; }
                else { sr = SmartReleaseHeadsetType.None; }
                // The returned task is not awaited, so ToggleSR returns at once. The stored value
                // changes only when the task resumes.
                AttachToComboxWithTimeout(device, sr);
            }
        }

        /// <summary>
        /// Keeps its own reference to the device, so the write and the SmartReleaseStatus message
        /// still happen if the device is unplugged during the 100 ms wait. The continuation runs on
        /// the captured synchronization context if there is one, and otherwise on a thread-pool
        /// thread.
        /// </summary>
        private async Task AttachToComboxWithTimeout(Device device, SmartReleaseHeadsetType smartReleaseHeadset)
        {
            await Task.Delay(100);
            device.smartReleaseHeadset = smartReleaseHeadset;
            OnConfigMessage?.Invoke(this, new ConfigMessageArgs(device.DeviceId, ConfigMessageType.SmartReleaseStatus));
        }

        /// <summary>
        /// Adds the ID only once, so OnDeviceRemoved is raised only on a real transition from
        /// plugged in to unplugged.
        /// </summary>
        public void UnplugDevice(DeviceID deviceId)
        {
            if (!UnplugedDevices.Contains(deviceId))
            {
                UnplugedDevices.Add(deviceId);
            

                OnDeviceRemoved?.Invoke(this, new UsbDeviceEventArgs(deviceId));
            }
        }

        public List<Device> GetDevices()
        {
            // Builds a new list on each call, but it holds the same Device instances as
            // TestDevices.
            return TestDevices.Where(device => !UnplugedDevices.Contains(device.DeviceId)).ToList();
        }

        public List<DeviceLite> GetDevicesLite()
        {
            // The lite view takes its modelName from modelNameFP only. It inherits the filtering
            // of unplugged devices from GetDevices.
            return GetDevices().Select((device) => new DeviceLite { modelName = device.modelNameFP, deviceId = device.DeviceId }).ToList();
        }

        /// <summary>
        /// Switches between two states. On the first call it saves the device's PP model, PP
        /// firmware version and PP build date, then clears them. It also saves the General,
        /// AudioPrompt and LEDSettings sections, replaces General with a reduced default set, sets
        /// LEDSettings to null and keeps AudioPrompt as it is. It then raises RegistrationsStatus
        /// and schedules an automatic call 10 s later. The next call, made by hand or by that
        /// timer, restores everything and clears the saved slot.
        /// </summary>
        public void ClearRegistrations(DeviceID deviceId)
        {
            Device dev = GetDevice(deviceId);
            DeviceSettings setting = GetSettings(deviceId);
            bool init = false;
            // The branch depends on the shared slot, not on the device passed in. A call for any
            // device while a snapshot is held restores the saved data onto that device.
            if (deviceWithRegistrations == null)
            {
                deviceWithRegistrations = new Device
                {
                    DeviceId = dev.DeviceId,
                    modelNameFP = dev.modelNameFP,
                    modelNamePP = dev.modelNamePP,
                    firmwareVersionFP = dev.firmwareVersionFP,
                    firmwareVersionPP = dev.firmwareVersionPP,
                    firmwareBuildDateFP = dev.firmwareBuildDateFP,
                    firmwareBuildDatePP = dev.firmwareBuildDatePP
                };
                dev.firmwareBuildDatePP = null;
                dev.firmwareVersionPP = null;
                dev.modelNamePP = null;

                // Only references to the existing sections are copied. This is enough because
                // General and LEDSettings are reassigned below rather than changed in place, so
                // the saved objects stay as they were.
                deviceWithRegistrationSettings = new DeviceSettings
                {
                    General = setting.General,
                    AudioPrompt = setting.AudioPrompt,
                    LEDSettings = setting.LEDSettings
                };
                // The reduced defaults leave AutoAnswer, Equalizer, EHSSettings and the other
                // optional fields at whatever a new GeneralSettings holds by default.
                setting.General = new GeneralSettings
                {
                    SecondaryDeregisterAtHookon = false,
                    PowerLevelsFP = PowerLevelsType.Adaptive,
                    SilentCharging = SilentChargingType.Normal,
                    RingToneBase = RingToneType.Ringtone_2,
                    SilentMode = SilentModeType.Silent,
                    RingerVolumeBase = 3,
                    ToneVolume = ToneVolumeType.Low,
                    AnnounceNewConferenceMember = true
                };
                setting.LEDSettings = null;
                init = true;
            }
            else
            {
                dev.modelNamePP = deviceWithRegistrations.modelNamePP;
                dev.firmwareVersionPP = deviceWithRegistrations.firmwareVersionPP;
                dev.firmwareBuildDatePP = deviceWithRegistrations.firmwareBuildDatePP;
                deviceWithRegistrations = null;

                setting.General = deviceWithRegistrationSettings.General;
                setting.AudioPrompt = deviceWithRegistrationSettings.AudioPrompt;
                setting.LEDSettings = deviceWithRegistrationSettings.LEDSettings;
                deviceWithRegistrationSettings = null;
            }
            OnConfigMessage?.Invoke(this, new ConfigMessageArgs(deviceId, ConfigMessageType.RegistrationsStatus));
            // The automatic revert is scheduled only after stripping, so the restore path never
            // schedules another call. Example: a call at 0 s strips the fields and a restore
            // follows at 10 s. If the user restores by hand at 3 s, the timed call at 10 s finds
            // the slot empty and strips again, which schedules another restore at 20 s.
            if (init)
            {
                ConnectBackWithTimeout(deviceId);
            }
        }

        /// <summary>
        /// Waits 10 s and then calls ClearRegistrations again. That call restores only if the
        /// snapshot is still held at that moment.
        /// </summary>
        private async Task ConnectBackWithTimeout(DeviceID deviceId)
        {
            await Task.Delay(10000);
            ClearRegistrations(deviceId);
        }

        /// <summary>
        /// Searches only plugged-in devices, so it returns null for an unplugged ID or an ID that
        /// is not in TestDevices. Several callers rely on this null.
        /// </summary>
        public Device GetDevice(DeviceID deviceId)
        {
            return GetDevices().Find(device => device.DeviceId == deviceId);
        }

        public void FactoryReset(DeviceID deviceId)
        {
        }

        /// <summary>
        /// UnplugDevice raises OnDeviceRemoved at once, and the plug-in follows 2 s later through
        /// an un-awaited task. If the device was already unplugged, no removal event is raised, but
        /// it is still plugged in after 2 s.
        /// </summary>
        public void Restart(DeviceID deviceId)
        {
            UnplugDevice(deviceId);
            PlugInWithTimeout(deviceId);
        }

        private async Task PlugInWithTimeout(DeviceID deviceId)
        {
            await Task.Delay(2000);
            PlugInDevice(deviceId);
        }

        public DeviceSettings GetSettings(DeviceID deviceId)
        {
            // Returns the stored object itself, not a copy. ClearRegistrations relies on this to
            // change the stored settings in place.
            if (TestDevicesSettings.ContainsKey(deviceId))
            {
                return TestDevicesSettings[deviceId];
            }
            return new DeviceSettings();
        }

        /// <summary>
        /// Matches on deviceId.Key against literal strings, not on DeviceID equality. Every other
        /// device gets an empty list.
        /// </summary>
        public List<Registration> GetRegistrations(DeviceID deviceId)
        {
            var regList = new List<Registration>();
            if (deviceId.Key == "9739000205")
            {
                regList.Add(new Registration
                {
                    modelNamePP = "ALVOVIK7142",
                    IPUI = DeviceDataProvider.DeviceID.FromSerialNumber("9739000205"),
                    isConnected = true
                });
            }
            if (deviceId.Key == "1739000305")
            {
                regList.Add(new Registration
                {
                    modelNamePP = "7252",
                    IPUI = DeviceDataProvider.DeviceID.FromSerialNumber("1739000306PPCCCC"),
                    isConnected = true
                });
                regList.Add(new Registration
                {
                    modelNamePP = "ALVOVIK7776",
                    IPUI = DeviceDataProvider.DeviceID.FromSerialNumber("1739000307PPCCCC"),
                    isConnected = false
                });
            }
            return regList;
        }

        public DeviceSettings UpdateSettings(DeviceID deviceId, DeviceSettings settings)
        {
            // Blocks the calling thread for 2 s before storing the settings.
            Thread.Sleep(2000);
            // Stores the caller's instance by reference, adding a new entry if the key is missing,
            // and returns that same object. Later changes the caller makes to it show up in
            // GetSettings.
            TestDevicesSettings[deviceId] = settings;
            return settings;
        }

        public void StartFirmwareUpdate(DeviceID deviceId, string fwuFilePath)
        {
            // fwuFilePath is ignored. Each start creates a new updater and replaces the reference,
            // and this method does not stop the previous updater.
            fwUpdator = new TestFirmwareUpdator();
            fwUpdator.StartUpdate(deviceId, this);
        }

        /// <summary>
        /// deviceId is ignored. The state always comes from the most recently started updater.
        /// </summary>
        public FirmwareUpdateStatus GetFirmwareUpdateStatus(DeviceID deviceId)
        {
            if (fwUpdator != null) return fwUpdator.GetUpdateState();
            else throw new DeviceDataProviderException();
        }

        public void StopFirmwareUpdate(DeviceID deviceId)
        {
            if (fwUpdator != null) fwUpdator.StopUpdate(deviceId);
            else throw new DeviceDataProviderException();
        }

        /// <summary>
        /// Only checks that an update has been started. With an updater present it changes no
        /// state.
        /// </summary>
        public void CompleteFirmwareUpdate(DeviceID deviceID)
        {
            if (fwUpdator == null) throw new DeviceDataProviderException();
        }

        /// <summary>
        /// The path is ignored. buildTime is today's date in the current culture's short date
        /// format, and the device ID and model are fixed strings.
        /// </summary>
        public FirmwareInfo GetFirmwareInfo(string fwuFilePath)
        {

            return new FirmwareInfo
            {
                buildTime = DateTime.Now.ToShortDateString(),
                deviceId = "123123123",
                modelName = "7431"
            };
        }

        /// <summary>
        /// A fixed list that does not depend on the device. Both PhoneName values used in
        /// TestDevicesSettings appear in it.
        /// </summary>
        public List<string> GetPhoneNames()
        {
            return new List<string> {
                "Aastra 6867i VoIP Phone",
                "Mitel 6869i VoIP Phone",
                "Snom EHS adapter",
                "Test_Full",
                "Test_Subset",
                "Wildix EHS adapter",
                "Wildix WP490G VoIP phone"
            };
        }

        /// <summary>
        /// The same five values are returned for every device. The VoicePromptLanguage value stored
        /// in the settings is one of them.
        /// </summary>
        public List<int> GetVoicePromptLanguages(DeviceID deviceId)
        {
            return new List<int> {
                1030,
                1033,
                33801,
                1049,
                1034
            };
        }

        public void RingOn(DeviceID deviceId, uint callId)
        {

        }
        public void RingOff(DeviceID deviceId, uint callId)
        {

        }
        public void HookOn(DeviceID deviceId, uint callId)
        {

        }
        public void HookOff(DeviceID deviceId, uint callId)
        {

        }
        public void MuteOn(DeviceID deviceId, uint callId)
        {

        }
        public void MuteOff(DeviceID deviceId, uint callId)
        {

        }

        public void Hold(DeviceID deviceId, uint callId)
        {

        }
        public void Unhold(DeviceID deviceId, uint callId)
        {

        }

        /// <summary>
        /// Ignores both arguments and returns a newly constructed DeviceID on every call.
        /// </summary>
        public DeviceID GetDeviceIdFromFriendlyName(string friendlyName, AudioDeviceType deviceType)
        {
            return new DeviceID();
        }

        public string GetDefaultAudioDevice(AudioDeviceType deviceType)
        {
            return null;
        }
    }
}
