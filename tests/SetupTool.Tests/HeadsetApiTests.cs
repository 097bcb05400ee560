/*
 * Exercises the headset library's configuration, call control, status, trace and firmware update
 * classes against a simulated base that the Bases helper plugs in. Each result is checked by the
 * status a call returns, by values read back, or by the lines the base records as received through
 * Bases.Received. Most tests first select the base by serial number and then work on it.
 * Event-driven tests subscribe before selecting, because events arrive on other threads, and then
 * poll with Bases.WaitUntil.
 */
using HeadsetApi;
using HsHid;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Xunit;

namespace SetupTool.Tests
{
    public class HeadsetApiTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so a fresh folder and the default base are
        /// set up before each test runs.
        /// </summary>
        public HeadsetApiTests()
        {
            Bases.NewFolder();
            Bases.Plug();
        }

        /// <summary>
        /// Only the serial number is filled in, because HsSelectDevice uses it to pick the base;
        /// each access builds a new instance.
        /// </summary>
        private static HsCommunication.DeviceInfo Base => new HsCommunication.DeviceInfo { SerialNumber = Bases.Serial };

        /// <summary>
        /// Fails the test at once if selection does not return SUCCESS, so later API_STATUS_OK
        /// checks never run on an unselected base. Selection answers with SUCCESS, while the
        /// configuration calls answer with API_STATUS_OK.
        /// </summary>
        private static HsConfiguration SelectConfiguration()
        {
            var config = new HsConfiguration();
            Assert.Equal(UsbCfgApiStatusType.SUCCESS, config.HsSelectDevice(Base));
            return config;
        }

        [Fact]
        public void CompatibleBaseIsFoundWithItsInformationAndOtherBrandIsNot()
        {
            // A second base is plugged beside the default one, and Assert.Single below requires
            // that only the default base is returned.
            Bases.Plug("99999999990F7451", "mmi=12");

            List<HsCommunication.DeviceInfo> devices = null;
            // The predicate is called with each serial, and returning false keeps every device.
            // The second call below shows the reverse: matching the default serial leaves the list
            // empty.
            Assert.Equal(UsbCfgApiStatusType.SUCCESS, HsConfiguration.FindCompatibleDevices(ref devices, serial => false));

            var device = Assert.Single(devices);
            Assert.Equal(Bases.Serial, device.SerialNumber);
            Assert.Equal("7451", device.DeviceType);
            Assert.Equal("7452", device.DeviceTypePP);
            // Expected as an empty string, not null.
            Assert.Equal("", device.DeviceTypeSpeakerphone);
            Assert.Equal("1.4.2", device.firmwareVersion);
            Assert.Equal("2.1.0", device.firmwareVersionPP);
            Assert.Equal("2025-12-13 09:30", device.firmwareBuilddate);
            Assert.True(device.batteryCharging);
            Assert.Equal(ConfBatteryStatusType.EIGHTY, device.batteryLevel);
            Assert.Equal(ConfSrHsType.MONO, device.SmartReleaseHeadset);

            // Devices for which the predicate returns true are left out, and the list passed by
            // ref is replaced. The status is not checked on this call.
            HsConfiguration.FindCompatibleDevices(ref devices, serial => serial == Bases.Serial);
            Assert.Empty(devices);
        }

        [Fact]
        public void ReadersOnOneBaseAtOnceEachGetItsOwnAnswers()
        {
            // The three threads add to this bag at the same time, so it has to be a concurrent
            // collection.
            var versions = new ConcurrentBag<string>();
            // Three threads with ten reads each give 30 entries.
            var readers = Enumerable.Range(0, 3).Select(_ => new Thread(() =>
            {
                for (int i = 0; i < 10; i++)
                {
                    List<HsCommunication.DeviceInfo> devices = null;
                    HsConfiguration.FindCompatibleDevices(ref devices, serial => false);
                    versions.Add(devices.SingleOrDefault()?.firmwareVersion);
                }
            })).ToList();
            readers.ForEach(t => t.Start());
            readers.ForEach(t => t.Join());

            // The bag has no order, but all 30 expected entries are equal, so the order does not
            // matter. A null or a different version means a reader got an answer that was not its
            // own, or got none.
            Assert.Equal(Enumerable.Repeat("1.4.2", 30), versions);
        }

        [Fact]
        public void SettingIsReadSetSentOnceAndReadBack()
        {
            var config = SelectConfiguration();
            // GetSetting reads what this call fetched, so this call must come first.
            Assert.Equal(UsbCfgApiStatusType.API_STATUS_OK, config.HsConfiguration_GetConfigFromDevice());
            Assert.Equal(0, config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.AUTO_MUTE));
            Assert.Equal(3, config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.BASE_INCOMING_VOLUME));

            Assert.Equal(UsbCfgApiStatusType.API_STATUS_OK, config.HsConfiguration_SetSetting(UsbCfgApiSettingsType.AUTO_MUTE, 1));
            Assert.Equal(UsbCfgApiStatusType.API_STATUS_OK, config.HsConfiguration_SetSetting(UsbCfgApiSettingsType.BASE_INCOMING_VOLUME, 5));
            // The value 4 is refused for POWER_MODE.
            Assert.Equal(UsbCfgApiStatusType.API_PARAMETER_INVALID, config.HsConfiguration_SetSetting(UsbCfgApiSettingsType.POWER_MODE, 4));
            // Checked before SendConfigToDevice, so it pins the base's stored state for this
            // setting as untouched by the SetSetting calls.
            Assert.Equal("0/2", Bases.State("setting.0"));
            Assert.Equal(UsbCfgApiStatusType.API_STATUS_OK, config.HsConfiguration_SendConfigToDevice());

            // Both changed settings reach the base in a single SetConfig command, not one per
            // SetSetting call.
            Assert.Single(Bases.Received(), l => l.StartsWith("config SetConfig"));
            // A separately selected configuration reads the values back, so they come from the
            // base and not from the first object's copy.
            var again = SelectConfiguration();
            again.HsConfiguration_GetConfigFromDevice();
            Assert.Equal(1, again.HsConfiguration_GetSetting(UsbCfgApiSettingsType.AUTO_MUTE));
            Assert.Equal(5, again.HsConfiguration_GetSetting(UsbCfgApiSettingsType.BASE_INCOMING_VOLUME));
        }

        [Fact]
        public void UnknownSettingAndMissingBaseAreReported()
        {
            // Replugs the default base with setting.32 given an empty value. After that,
            // ANSWER_ON_UNDOCK is expected to read as 0xFE, and writing it is expected to fail
            // with API_SET_ID_INVALID.
            Bases.Plug(Bases.Serial, "setting.32=");
            var config = SelectConfiguration();
            config.HsConfiguration_GetConfigFromDevice();
            Assert.Equal(0xFE, config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.ANSWER_ON_UNDOCK));
            Assert.Equal(UsbCfgApiStatusType.API_SET_ID_INVALID, config.HsConfiguration_SetSetting(UsbCfgApiSettingsType.ANSWER_ON_UNDOCK, 0));

            Bases.Unplug();
            // The configuration selected earlier reports API_DEVICE_NOACCESS once its base is
            // gone; it does not throw.
            Assert.Equal(UsbCfgApiStatusType.API_DEVICE_NOACCESS, config.HsConfiguration_GetConfigFromDevice());
        }

        [Fact]
        public void PhoneNameAndSliderPositionComeFromTheEhsDatabase()
        {
            var config = SelectConfiguration();
            Assert.Equal(UsbCfgApiStatusType.API_STATUS_OK, config.HsConfiguration_GetEhsInfo());
            string name = null, slider = null;
            Assert.Equal(UsbCfgApiStatusType.API_STATUS_OK, config.HsConfiguration_GetPhoneNameAndSliderPos(ref name, ref slider));
            Assert.Equal(("Desk phone EA40", "B"), (name, slider));

            // A phone is chosen by name for both the general and the audio EHS configuration, and
            // the base's ehsprotocol state changes with it.
            Assert.Equal(UsbCfgApiStatusType.API_STATUS_OK, config.HsConfiguration_SendSetEhsConfigInd("Desk phone YEHS"));
            Assert.Equal(UsbCfgApiStatusType.API_STATUS_OK, config.HsConfiguration_SendSetEhsAudioConfigInd("Desk phone YEHS"));
            Assert.Equal("3", Bases.State("ehsprotocol"));
            Assert.Equal(UsbCfgApiStatusType.API_EHS_PHONENAME_NOT_FOUND, config.HsConfiguration_SendSetEhsConfigInd("No such phone"));
            config.HsConfiguration_GetEhsInfo();
            config.HsConfiguration_GetPhoneNameAndSliderPos(ref name, ref slider);
            Assert.Equal(("Desk phone YEHS", "D"), (name, slider));
            // A fresh EhsSetting lists phone names without any device being selected.
            Assert.Contains("Desk phone DIP", new EhsSetting().getPhoneNames());

            // The base is replugged with ehs=0, and after fetching again the read answers
            // API_EHS_NOT_SUPPORTED.
            Bases.Plug(Bases.Serial, "ehs=0");
            config.HsConfiguration_GetEhsInfo();
            Assert.Equal(UsbCfgApiStatusType.API_EHS_NOT_SUPPORTED, config.HsConfiguration_GetPhoneNameAndSliderPos(ref name, ref slider));
        }

        [Fact]
        public void VoicePromptLanguageGoesThroughTheLanguageMap()
        {
            var config = SelectConfiguration();
            Assert.Equal(UsbCfgApiStatusType.API_STATUS_OK, config.HsConfiguration_GetLanguageIdsFromDevice());
            // The voice prompt language is exchanged with the base as a position in this map. For
            // example, LCID 1036 is at zero-based index 2, so setting it leaves the base's
            // vplanguage at 2.
            Assert.Equal(new List<int> { 1033, 1031, 1036 }, config.HsConfiguration_GetLastVoicePromptLanguageMap());
            int? lcid = null;
            Assert.Equal(UsbCfgApiStatusType.API_STATUS_OK, config.HsConfiguration_GetVoicePromptLanguage(ref lcid));
            Assert.Equal(1033, lcid);

            Assert.Equal(UsbCfgApiStatusType.API_STATUS_OK, config.HsConfiguration_SetVoicePromptLanguage(1036));
            Assert.Equal("2", Bases.State("vplanguage"));
            // 1044 is not in the map, so it is refused.
            Assert.Equal(UsbCfgApiStatusType.API_VP_LCID_NOT_FOUND, config.HsConfiguration_SetVoicePromptLanguage(1044));

            // With empty languages and vplanguage, the next read after fetching reports
            // API_VP_LANGUAGE_NOT_SUPPORTED.
            Bases.Plug(Bases.Serial, "languages=", "vplanguage=");
            config.HsConfiguration_GetLanguageIdsFromDevice();
            Assert.Equal(UsbCfgApiStatusType.API_VP_LANGUAGE_NOT_SUPPORTED, config.HsConfiguration_GetVoicePromptLanguage(ref lcid));
        }

        [Fact]
        public void RegistrationsAreListedAndCleared()
        {
            var config = SelectConfiguration();
            var events = new ConcurrentQueue<UsbCfgApiStatusType>();
            // Subscribed before any change, so the event raised by ClearRegistrations is not
            // missed; the queue is concurrent because the event comes on another thread.
            config.CfgMsgEvent += (serial, status) => events.Enqueue(status);

            List<HsCommunication.RegistrationInfo> list = null;
            Assert.Equal(UsbCfgApiStatusType.API_STATUS_OK, config.HsConfiguration_GetRegistrationsList(ref list));
            Assert.Equal(2, list.Count);
            Assert.Equal(ConfDeviceType.ALVOVIK_7452, list[0].DeviceId);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, list[0].IPUI);
            Assert.Equal(ConfBoolType.ON, list[0].Connected);
            Assert.Equal(ConfBoolType.OFF, list[1].Connected);

            Assert.Equal(UsbCfgApiStatusType.API_STATUS_OK, config.HsConfiguration_ClearRegistrations());
            config.HsConfiguration_GetRegistrationsList(ref list);
            Assert.Empty(list);
            // The event arrives on another thread, so the test polls for it instead of checking
            // right away.
            Assert.True(Bases.WaitUntil(() => events.Contains(UsbCfgApiStatusType.API_REGISTRATIONS_CHANGED)));
        }

        [Fact]
        public void CallControlCommandsReachTheBaseWithTheirCallId()
        {
            var callControl = new HsCallControl();
            var responses = new ConcurrentQueue<(UsbCcApiCallBackType, byte, uint)>();
            // Pings of any program that has the base open are answered to every open handle.
            callControl.HsEvent += (serial, type, cmd, callId) => { if (cmd != (byte)UsbCcApiCmdSpToHsType.PING) responses.Enqueue((type, cmd, callId)); };
            // Selected only after subscribing, so no response is lost.
            Assert.Equal(UsbCfgApiStatusType.SUCCESS, callControl.HsSelectDevice(Base));

            // The call id goes with each command, and the base logs it as "cc <command> <id>";
            // Hold is logged as HOLD_ON.
            Assert.Equal(UsbCcApiStatusType.SUCCESS, callControl.RingOn(7));
            Assert.Equal(UsbCcApiStatusType.SUCCESS, callControl.HookOff(7));
            Assert.Equal(UsbCcApiStatusType.SUCCESS, callControl.MuteOn(7));
            Assert.Equal(UsbCcApiStatusType.SUCCESS, callControl.Hold(8));

            // The base's log is filtered the same way as the events, and the remaining lines must
            // come in call order.
            Assert.Equal(new[] { "cc RING_ON 7", "cc HOOK_OFF 7", "cc MUTE_ON 7", "cc HOLD_ON 8" }, Bases.Received().Where(l => !l.StartsWith("cc PING")).ToArray());
            // Responses arrive asynchronously, one for each of the four commands.
            Assert.True(Bases.WaitUntil(() => responses.Count == 4));
            Assert.Contains((UsbCcApiCallBackType.CMD_RESPONSE, (byte)UsbCcApiCmdSpToHsType.HOLD_ON, 8u), responses);

            Bases.Unplug();
            // Once the base is unplugged, a command answers COMMAND_UNSUCCESSFULL.
            Assert.Equal(UsbCcApiStatusType.COMMAND_UNSUCCESSFULL, callControl.RingOff(7));
        }

        [Fact]
        public void HeadsetButtonPressesRaiseCallControlAndStatusEvents()
        {
            new HsHidMonitor(false).Start();
            var callControl = new HsCallControl();
            var updateStatus = new HsUpdateStatus();
            var ccEvents = new ConcurrentQueue<(UsbCcApiCallBackType, byte, uint)>();
            var statusEvents = new ConcurrentQueue<(byte, uint)>();
            // Only requests from the headset: command responses (the pings of any program that
            // has the base open) reach every open handle too.
            callControl.HsEvent += (serial, type, cmd, callId) => { if (type == UsbCcApiCallBackType.MMI_REQUEST_FROM_HS) ccEvents.Enqueue((type, cmd, callId)); };
            updateStatus.HsEvent += (serial, cmd, callId) => statusEvents.Enqueue((cmd, callId));
            callControl.HsSelectDevice(Base);
            updateStatus.HsSelectDevice(Base);

            // A "cc" press is a call control request from the headset and reaches HsCallControl
            // with its call id.
            Bases.Press("cc HOOK_OFF_REQ 3");
            Assert.True(Bases.WaitUntil(() => ccEvents.Count == 1));
            Assert.Equal((UsbCcApiCallBackType.MMI_REQUEST_FROM_HS, (byte)UsbCcApiCmdHsToSpType.HOOK_OFF_REQ, 3u), ccEvents.Single());

            // A "us" press reaches HsUpdateStatus instead, and the base then records a us-confirm
            // line for it.
            Bases.Press("us MUTE_ON_REQ 3");
            Assert.True(Bases.WaitUntil(() => statusEvents.Count == 1));
            Assert.Equal(((byte)UsbUsApiCmdHsToSpType.MUTE_ON_REQ, 3u), statusEvents.Single());
            Assert.True(Bases.WaitUntil(() => Bases.Received().Contains("us-confirm MUTE_ON_REQ 3")));
            Assert.Single(ccEvents);
        }

        [Fact]
        public void TraceTextFromTheBaseIsLoggedEvenPast255Bytes()
        {
            // Collects every logged message as plain text, so the test can search for the trace
            // line.
            var logged = new NLog.Targets.MemoryTarget { Layout = "${message}" };
            // Reuses the existing NLog configuration if there is one; assigning it back makes the
            // new rule take effect.
            var config = NLog.LogManager.Configuration ?? new NLog.Config.LoggingConfiguration();
            config.AddRuleForAllLevels(logged);
            NLog.LogManager.Configuration = config;
            new HsHidMonitor(false).Start();
            Assert.Equal(UsbCfgApiStatusType.SUCCESS, new HsTargetTrace().HsSelectDevice(Base));

            // The 300-character tail pushes the trace past 255 bytes. Only the start of the logged
            // line is matched, which is the serial, a colon, and then the text.
            Bases.Press("log long trace " + new string('x', 300));
            Assert.True(Bases.WaitUntil(() => logged.Logs.Any(l => l.StartsWith(Bases.Serial + ": long trace xxx"))));
        }

        [Fact]
        public void FirmwareFileInfoIsReadFromItsHeader()
        {
            var path = Bases.FirmwareFile(Bases.Folder, "7451.fwu");
            var name = new System.Text.StringBuilder(100);
            // The file's device id, model name and build bytes come back through the out and
            // StringBuilder arguments. The second StringBuilder is not checked.
            Assert.True(HsFirmwareUpdate.GetFileInfo(path, out uint deviceId, name, new System.Text.StringBuilder(100), out byte[] build));
            Assert.Equal(0x0D9A0113u, deviceId);
            Assert.Equal("7451", name.ToString());
            Assert.Equal("2025-11-30 14:05", HsCommunication.FirmwareBuilddateString(build));

            File.WriteAllText(path, "not firmware");
            // A file without a firmware header makes GetFileInfo return false.
            Assert.False(HsFirmwareUpdate.GetFileInfo(path, out deviceId, name, new System.Text.StringBuilder(100), out build));
        }

        [Fact]
        public void FirmwareUpdateReportsStatusAndProgressToUpToDateAndStops()
        {
            var statuses = new ConcurrentQueue<FwuDeviceStatusType>();
            var progress = new ConcurrentQueue<(FwuDeviceProgressType, byte)>();
            // The three delegates are kept in locals and held by GC.KeepAlive at the end, so they
            // stay reachable for as long as the update may call them back.
            HsFirmwareUpdate.NotifyCallbackType notify = present => { };
            HsFirmwareUpdate.StatusCallbackType status = (nr, s) => statuses.Enqueue(s);
            HsFirmwareUpdate.ProgressCallbackType onProgress = (nr, p, percent) => progress.Enqueue((p, percent));
            Assert.Equal(0u, HsFirmwareUpdate.Constructor(Bases.Serial));
            HsFirmwareUpdate.RegisterForEvents(notify, status, onProgress);
            // With no paths, StartUpdate fails and reports DS_NO_FILES_FOUND through the status
            // callback before returning, which is why TryDequeue succeeds at once.
            HsFirmwareUpdate.RemoveAllPaths();
            Assert.False(HsFirmwareUpdate.StartUpdate());
            Assert.True(statuses.TryDequeue(out var noFiles));
            Assert.Equal(FwuDeviceStatusType.DS_NO_FILES_FOUND, noFiles);
            Assert.True(HsFirmwareUpdate.AddPath(Bases.FirmwareFile(Bases.Folder, "7451.fwu"), true, true));

            Assert.True(HsFirmwareUpdate.StartUpdate());
            // Waits up to 15 seconds for the full update.
            Assert.True(Bases.WaitUntil(() => statuses.Contains(FwuDeviceStatusType.DS_UP_TO_DATE), 15000));
            Assert.Equal(new[] { FwuDeviceStatusType.DS_UPDATE_PENDING, FwuDeviceStatusType.DS_UPDATE_IN_PROGRESS, FwuDeviceStatusType.DS_UP_TO_DATE }, statuses.ToArray());
            // Distinct keeps the first occurrence of each phase in order, so this checks the order
            // of the phases, not how often each was reported.
            Assert.Equal(new[] { FwuDeviceProgressType.PS_CHECKING, FwuDeviceProgressType.PS_ERASING, FwuDeviceProgressType.PS_WRITING, FwuDeviceProgressType.PS_VERIFYING },
                progress.Select(p => p.Item1).Distinct().ToArray());
            // The last progress report is verification at 100 percent.
            Assert.Equal((FwuDeviceProgressType.PS_VERIFYING, (byte)100), progress.Last());

            // Empties the queue so that the count below covers only the second run.
            while (statuses.TryDequeue(out _)) { }
            Assert.True(HsFirmwareUpdate.StartUpdate());
            // Two statuses mean the second run is under way before it is stopped.
            Assert.True(Bases.WaitUntil(() => statuses.Count >= 2));
            Assert.True(HsFirmwareUpdate.StopUpdate());
            // No progress may arrive in the 500 milliseconds after StopUpdate.
            int count = progress.Count;
            Thread.Sleep(500);
            Assert.Equal(count, progress.Count);
            Assert.DoesNotContain(FwuDeviceStatusType.DS_UP_TO_DATE, statuses);
            // Called only after the run has been stopped.
            HsFirmwareUpdate.Destructor();
            GC.KeepAlive(notify); GC.KeepAlive(status); GC.KeepAlive(onProgress);
        }
    }
}
