/*
 * Tests that run HsDeviceDataProvider against simulated headset bases, which the Bases helpers
 * plug, unplug, press and read as files in a test folder. Each test gets its provider from
 * SharedProvider.Fresh() and works on the sample base Id, or on Second, which it plugs and then
 * unplugs. Assembly settings in Bases.cs turn off parallel tests, so the tests take turns on the
 * same folder and base files. Tests that subscribe to provider events remove their handlers in
 * finally blocks, and the expected values are those of the sample base file.
 */
using DeviceDataProvider;
using System.Collections.Concurrent;
using Xunit;

namespace SetupTool.Tests
{
    public class DeviceDataProviderTests
    {
        /// <summary>
        /// Static, so the folder and id are read once for the class, while each test's instance
        /// gets its own provider.
        /// </summary>
        private static readonly string folder = SharedProvider.Folder;
        private static readonly DeviceID Id = SharedProvider.Id;
        /// <summary>
        /// xUnit makes a new class instance for each Fact, so every test starts from its own
        /// Fresh() provider.
        /// </summary>
        private readonly HsDeviceDataProvider provider = SharedProvider.Fresh();
        private const string Second = "0A0B0C0D0E117451";

        /// <summary>
        /// Assert.Throws wants exactly this exception type and fails the test if the call returns
        /// normally; only the error kind is kept for comparison.
        /// </summary>
        private static ErrorType ErrorOf(Action call) => Assert.Throws<DeviceDataProviderException>(call).ApiErrorType;

        [Fact]
        public void DevicesAreListedWithTheirInformation()
        {
            // Single also proves that only the sample base is plugged when the test starts.
            var device = Assert.Single(provider.GetDevices());
            Assert.Equal(Id, device.DeviceId);
            // Comparing tuples checks several fields in one assertion and shows all of them when
            // any one differs; the sample has no speakerphone model, so that field is empty.
            Assert.Equal(("7451", "7452", ""), (device.modelNameFP, device.modelNamePP, device.modelNameSpeakerphone));
            Assert.Equal(("1.4.2", "2.1.0"), (device.firmwareVersionFP, device.firmwareVersionPP));
            Assert.Equal(("2025-12-13 09:30", "2025-11-05 08:15"), (device.firmwareBuildDateFP, device.firmwareBuildDatePP));
            Assert.Equal(BatteryLevel.Eighty, device.batteryLevel);
            Assert.True(device.batteryCharging);
            Assert.Equal(SmartReleaseHeadsetType.Mono, device.smartReleaseHeadset);

            var lite = Assert.Single(provider.GetDevicesLite());
            Assert.Equal((Id, "7451"), (lite.deviceId, lite.modelName));
            Assert.Equal("7451", provider.GetDevice(Id).modelNameFP);
        }

        [Fact]
        public void PluggingAndUnpluggingRaiseInsertedAndRemoved()
        {
            // Events come from the provider's own thread, so thread-safe queues collect them while
            // the test thread polls.
            var inserted = new ConcurrentQueue<DeviceID>();
            var removed = new ConcurrentQueue<DeviceID>();
            // Kept in variables so that the same delegates can be removed again in finally.
            UsbDeviceEventHandler onInserted = (s, e) => inserted.Enqueue(e.deviceId), onRemoved = (s, e) => removed.Enqueue(e.deviceId);
            provider.OnDeviceInserted += onInserted;
            provider.OnDeviceRemoved += onRemoved;
            try
            {
                // The sr=3 change line is expected to read back as a stereo smart-release headset.
                Bases.Plug(Second, "sr=3");
                // WaitUntil polls every 20 ms for up to 5 s and returns false on timeout, which
                // fails the assertion.
                Assert.True(Bases.WaitUntil(() => inserted.Contains(DeviceID.FromSerialNumber(Second))));
                Assert.Equal(SmartReleaseHeadsetType.Stereo, provider.GetDevice(DeviceID.FromSerialNumber(Second)).smartReleaseHeadset);
                Assert.Equal(2, provider.GetDevices().Count);

                Bases.Unplug(Second);
                Assert.True(Bases.WaitUntil(() => removed.Contains(DeviceID.FromSerialNumber(Second))));
                // Once the base file is gone, a lookup by its id must throw
                // ERROR_DEVICE_NOT_FOUND.
                Assert.Equal(ErrorType.ERROR_DEVICE_NOT_FOUND, ErrorOf(() => provider.GetDevice(DeviceID.FromSerialNumber(Second))));
            }
            finally
            {
                provider.OnDeviceInserted -= onInserted;
                provider.OnDeviceRemoved -= onRemoved;
                // File.Delete does not throw for a file that is already gone, so this cleanup also
                // works after the unplug above.
                Bases.Unplug(Second);
            }
        }

        [Fact]
        public void SettingsAreReadFromTheBase()
        {
            var settings = provider.GetSettings(Id);
            Assert.Equal(false, settings.General.AutoMute);
            Assert.Equal(BaseTimeFormat.Hour24NoZero, settings.General.BaseTimeFormat);
            Assert.Equal(4, settings.General.RingerVolumeBase);
            Assert.Equal(3, settings.General.EHSSettings.RingerVolumeHeadset);
            Assert.Equal(("Desk phone EA40", "B"), (settings.General.EHSSettings.PhoneName, settings.General.EHSSettings.SliderPosition));
            Assert.Equal(1033, settings.AudioPrompt.VoicePromptLanguage);
            Assert.Equal(LedColorsType.Green, settings.LEDSettings.WiredHSLED.CallLED);

            Assert.Equal(new List<int> { 1033, 1031, 1036 }, provider.GetVoicePromptLanguages(Id));
            var names = provider.GetPhoneNames();
            // The list of phone names is expected to start with the placeholder "-".
            Assert.Equal("-", names[0]);
            Assert.Contains("Desk phone DIP", names);
        }

        [Fact]
        public void UpdateSettingsChangesOnlyTheGivenValues()
        {
            // Only some values are set here, and the test checks that everything left unset keeps
            // the base's current value.
            var settings = new DeviceSettings
            {
                General = new GeneralSettings { AutoMute = true, RingerVolumeBase = 6, EHSSettings = new EHSSettings { PhoneName = "Desk phone DIP" } },
                AudioPrompt = new AudioPromptSettings { VoicePromptLanguage = 1036 },
            };
            provider.UpdateSettings(Id, settings);
            // UpdateSettings writes into the object it was given: picking "Desk phone DIP" fills
            // in its slider position.
            Assert.Equal("E", settings.General.EHSSettings.SliderPosition);

            var read = provider.GetSettings(Id);
            Assert.Equal(true, read.General.AutoMute);
            Assert.Equal(6, read.General.RingerVolumeBase);
            // Not given in the update, so it keeps the sample's 3.
            Assert.Equal(3, read.General.EHSSettings.RingerVolumeHeadset);
            Assert.Equal(EqualizerType.Normal, read.General.Equalizer);
            Assert.Equal(("Desk phone DIP", "E"), (read.General.EHSSettings.PhoneName, read.General.EHSSettings.SliderPosition));
            Assert.Equal(1036, read.AudioPrompt.VoicePromptLanguage);
            // The base file's raw setting.16 line is read directly, without the provider.
            Assert.Equal("5/6", Bases.State("setting.16"));
        }

        [Fact]
        public void RegistrationsAreListedAndCleared()
        {
            var registrations = provider.GetRegistrations(Id);
            Assert.Equal(2, registrations.Count);
            // The first registration belongs to the connected headset; IPUI.Key is its identifier
            // as a hex string.
            Assert.Equal(("7452", "0102030405", true), (registrations[0].modelNamePP, registrations[0].IPUI.Key, registrations[0].isConnected));
            Assert.False(registrations[1].isConnected);

            provider.ClearRegistrations(Id);
            Assert.Empty(provider.GetRegistrations(Id));
        }

        [Fact]
        public void RestartMakesTheBaseGoAwayAndComeBack()
        {
            var events = new ConcurrentQueue<string>();
            UsbDeviceEventHandler onInserted = (s, e) => events.Enqueue("inserted"), onRemoved = (s, e) => events.Enqueue("removed");
            provider.OnDeviceInserted += onInserted;
            provider.OnDeviceRemoved += onRemoved;
            try
            {
                provider.Restart(Id);
                // Exactly two events are awaited, and they must arrive in this order: the base
                // goes away, then comes back.
                Assert.True(Bases.WaitUntil(() => events.Count == 2));
                Assert.Equal(new[] { "removed", "inserted" }, events.ToArray());
                Assert.Equal("7451", provider.GetDevice(Id).modelNameFP);
            }
            finally
            {
                provider.OnDeviceInserted -= onInserted;
                provider.OnDeviceRemoved -= onRemoved;
            }
        }

        [Fact]
        public void FactoryResetRestoresTheBaseSettings()
        {
            // Only the equalizer is changed, so the reset check below is on a value known to
            // differ from the default.
            provider.UpdateSettings(Id, new DeviceSettings { General = new GeneralSettings { Equalizer = EqualizerType.Treble } });
            Assert.Equal(EqualizerType.Treble, provider.GetSettings(Id).General.Equalizer);

            provider.FactoryReset(Id);
            Assert.Equal(EqualizerType.Normal, provider.GetSettings(Id).General.Equalizer);
            Assert.Empty(provider.GetRegistrations(Id));
        }

        [Fact]
        public void FirmwareUpdateWalksToUpToDateAndCompletes()
        {
            // The expected tuple is what Bases.FirmwareFile writes into the header, read back by
            // GetFirmwareInfo.
            var file = Bases.FirmwareFile(folder, "base.fwu");
            var info = provider.GetFirmwareInfo(file);
            Assert.Equal(("0D9A0113", "7451", "2025-11-30 14:05"), (info.deviceId, info.modelName, info.buildTime));

            // Lists every temp subfolder holding a base.fwu; the difference before and after the
            // start must be exactly one new copy.
            Func<string[]> copies = () => Directory.GetDirectories(Path.GetTempPath()).Select(d => Path.Combine(d, "base.fwu")).Where(File.Exists).ToArray();
            var before = copies();
            provider.StartFirmwareUpdate(Id, file);
            var copy = Assert.Single(copies().Except(before));
            var states = new List<FirmwareUpdateState>();
            FirmwareUpdateStatus status;
            do
            {
                status = provider.GetFirmwareUpdateStatus(Id);
                // Only changes of state are recorded, so repeated polls of the same state add
                // nothing, and null states are skipped.
                if (status.state != null && states.LastOrDefault() != status.state) states.Add(status.state.Value);
                Thread.Sleep(15);
            } while (status.state != FirmwareUpdateState.UpToDate && states.Count < 20);

            Assert.Equal(new[] { FirmwareUpdateState.UpdatePending, FirmwareUpdateState.Checking, FirmwareUpdateState.Erasing,
                FirmwareUpdateState.Writing, FirmwareUpdateState.Verifying, FirmwareUpdateState.UpToDate }, states.ToArray());
            Assert.Equal(100, status.percent);
            // Until CompleteFirmwareUpdate, the base stays busy: settings calls fail and it is
            // left out of the device list.
            Assert.Equal(ErrorType.ERROR_DEVICE_BUSY, ErrorOf(() => provider.GetSettings(Id)));
            Assert.Empty(provider.GetDevices());

            provider.CompleteFirmwareUpdate(Id);
            // Completing deletes the temporary copy's folder but leaves the file the caller gave.
            Assert.False(Directory.Exists(Path.GetDirectoryName(copy)));
            Assert.True(File.Exists(file));
            // The base restarts with the file's build.
            Assert.True(Bases.WaitUntil(() => provider.GetDevices().SingleOrDefault()?.firmwareBuildDateFP == "2025-11-30 14:05", 10000));
        }

        [Fact]
        public void StoppedFirmwareUpdateFreesTheDevice()
        {
            provider.StartFirmwareUpdate(Id, Bases.FirmwareFile(folder, "base.fwu"));
            // Waits for Checking so that the stop arrives in the middle of the update.
            Assert.True(Bases.WaitUntil(() => provider.GetFirmwareUpdateStatus(Id).state == FirmwareUpdateState.Checking));

            provider.StopFirmwareUpdate(Id);
            Assert.NotNull(provider.GetSettings(Id));
            provider.CompleteFirmwareUpdate(Id);
        }

        [Fact]
        public void CallControlCommandsReachTheBase()
        {
            provider.RingOn(Id, 4);
            provider.RingOff(Id, 4);
            provider.HookOff(Id, 4);
            provider.MuteOn(Id, 4);
            provider.MuteOff(Id, 4);
            provider.Hold(Id, 4);
            provider.Unhold(Id, 4);
            provider.HookOn(Id, 4);

            // PING lines are filtered out because the base is also pinged at other times, so only
            // the commands sent here remain.
            var commands = Bases.Received().Where(l => l.StartsWith("cc ") && !l.StartsWith("cc PING")).ToArray();
            // Hold and Unhold reach the base as HOLD_ON and HOLD_OFF, each with call id 4, in the
            // order they were called.
            Assert.Equal(new[] { "RING_ON", "RING_OFF", "HOOK_OFF", "MUTE_ON", "MUTE_OFF", "HOLD_ON", "HOLD_OFF", "HOOK_ON" }.Select(c => $"cc {c} 4"), commands);
        }

        [Fact]
        public void HeadsetPressesAndBaseEventsReachTheProgram()
        {
            var calls = new ConcurrentQueue<CallControlMessageArgs>();
            var statuses = new ConcurrentQueue<UpdateHeadsetStatusMessageArgs>();
            var configs = new ConcurrentQueue<ConfigMessageArgs>();
            CallControlMessageHandler onCall = (s, e) => calls.Enqueue(e);
            UpdateHeadsetStatusMessageHandler onStatus = (s, e) => statuses.Enqueue(e);
            ConfigMessageHandler onConfig = (s, e) => configs.Enqueue(e);
            provider.OnCallControlMessage += onCall;
            provider.OnUpdateHeadsetStatusMessage += onStatus;
            provider.OnConfigMessage += onConfig;
            try
            {
                // The base plays a pressed line only while a monitor runs, so the provider's
                // events depend on it.
                Bases.Press("cc HOOK_OFF_REQ 9");
                Assert.True(Bases.WaitUntil(() => calls.Any(c => c.hsEvent == HeadsetEventType.HookOff && c.callId == 9)));
                Bases.Press("cc CALL_SWAP_REQ 9");
                Assert.True(Bases.WaitUntil(() => calls.Any(c => c.hsEvent == HeadsetEventType.CallSwap)));

                Bases.Press("us MUTE_ON_REQ 9");
                Assert.True(Bases.WaitUntil(() => statuses.Any(e => e.hsEvent == HeadsetStatusEventType.MuteOn && e.deviceId == Id)));

                Bases.Press("event 34");
                // The null-conditional operator also accepts config events that come with null
                // arguments.
                Assert.True(Bases.WaitUntil(() => configs.Any(e => e?.hsMessage == ConfigMessageType.RegistrationsStatus && e.deviceId == Id)));
            }
            finally
            {
                provider.OnCallControlMessage -= onCall;
                provider.OnUpdateHeadsetStatusMessage -= onStatus;
                provider.OnConfigMessage -= onConfig;
            }
        }

        [Fact]
        public void UnknownDeviceAndRefusedValueAreErrors()
        {
            Assert.Equal(ErrorType.ERROR_DEVICE_NOT_FOUND, ErrorOf(() => provider.GetSettings(DeviceID.FromSerialNumber("FFFFFFFFFF009999"))));

            // Plugging again with the same serial replaces the base file's setting.1 value, so the
            // base refuses the power mode set below.
            Bases.Plug(Bases.Serial, "setting.1=0/2");
            var refused = new DeviceSettings { General = new GeneralSettings { PowerMode = PowerModeType.Music } };
            var error = Assert.Throws<DeviceDataProviderException>(() => provider.UpdateSettings(Id, refused));
            Assert.Equal(ErrorType.ERROR_INVALID_SETTING_VALUE, error.ApiErrorType);
            // A refused update must leave the base's stored value unchanged.
            Assert.Equal("0/2", Bases.State("setting.1"));

            // A firmware file that cannot be read fails the start, and the base is pinged again.
            Assert.Equal(ErrorType.ERROR_FWU_START, ErrorOf(() => provider.StartFirmwareUpdate(Id, Path.Combine(folder, "missing.fwu"))));
            // Pings are counted before waiting, so only a new ping (up to 8 s) passes.
            var pings = Bases.Received().Count(l => l.StartsWith("cc PING"));
            Assert.True(Bases.WaitUntil(() => Bases.Received().Count(l => l.StartsWith("cc PING")) > pings, 8000));
            // Before any update there is no timeout yet: the status is there.
            Assert.NotNull(new HsCallBackHandler().GetFwuStatusInfo());
        }

        [Fact]
        public void DeviceIdsEqualWhateverTheCaseAndComeBackFromJsonUnchanged()
        {
            // HashSet.Contains uses both the hash and Equals, so keys that differ only in letter
            // case must match on both.
            Assert.Contains(DeviceID.FromKey("0123456789ab"), new HashSet<DeviceID> { DeviceID.FromKey("0123456789AB") });
            // Covers a five-byte IPUI, a null IPUI, a key-only id, the sample serial id and a
            // default DeviceID.
            foreach (var id in new[] { DeviceID.FromIPUI(new byte[] { 1, 0x23, 0x45, 0x67, 0x89 }), DeviceID.FromIPUI(null), DeviceID.FromKey("0123456789"), Id, new DeviceID() })
            {
                var back = Newtonsoft.Json.JsonConvert.DeserializeObject<DeviceID>(Newtonsoft.Json.JsonConvert.SerializeObject(id));
                Assert.Equal((id.Key, id.SerialNumber, id.HasValue), (back.Key, back.SerialNumber, back.HasValue));
            }
        }
    }
}
