/*
 * Calls HostInterop the way the page does, with JSON strings in and out, and parses every answer
 * with Newtonsoft's JToken. Two wirings are used: one over the shared provider for the simulated
 * base, and one over TestDeviceDataProvider. Both are built once, on first use, and kept in static
 * fields. Tests in this class therefore share the same host, softphone list and device states,
 * along with whatever those tests change on the base.
 */
using DeviceDataProvider;
using Newtonsoft.Json.Linq;
using SetupTool.CallControl;
using SetupTool.Helpers;
using SetupTool.Models;
using SetupTool.Properties;
using SetupTool.Providers;
using SetupTool.Softphones;
using SetupTool.Softphones.Galdevia;
using SetupTool.Softphones.MS;
using Xunit;

namespace SetupTool.Tests
{
    /// <summary>
    /// HostInterop called as the page calls it (JSON in, JSON out), built as Program builds it,
    /// over HsDeviceDataProvider on the simulated base and over TestDeviceDataProvider.
    /// </summary>
    public class HostInteropTests
    {
        /// <summary>
        /// Builds the objects in dependency order: states first, then the softphones that use them,
        /// then the host over both.
        /// </summary>
        private class Wiring
        {
            public readonly HostInterop Host;
            public readonly SoftphonesList Softphones;
            public readonly DeviceStatesList States;
            /// <summary>
            /// Raised by the host's close callback, so CloseApplication can be counted.
            /// </summary>
            public int Closed;

            public Wiring(IDeviceDataProvider provider)
            {
                States = new DeviceStatesList(provider);
                Softphones = new SoftphonesList(provider, States);
                Softphones.Register(new MSTeams());
                Softphones.Register(new GaldeviaEquinox(provider));
                Softphones.Register(new GaldeviaOneXAgent(provider));
                // The lambda passed last is the close callback that increments Closed.
                Host = new HostInterop(provider, new LocalFWFilesProvider(), Softphones, States, () => Closed++);
            }
        }

        private static Wiring onBase, onTestDevices;
        /// <summary>
        /// Key of the base's device id, used as the device argument in host calls.
        /// </summary>
        private static readonly string Key = SharedProvider.Id.Key;

        private static Wiring OnBase()
        {
            // Fresh runs on every call, but only the first call's provider is wired; later calls
            // reuse that same wiring.
            var provider = SharedProvider.Fresh();
            return onBase = onBase ?? new Wiring(provider);
        }

        private static Wiring OnTestDevices() => onTestDevices = onTestDevices ?? new Wiring(new TestDeviceDataProvider());

        private static JToken Json(string json) => JToken.Parse(json);

        [Fact]
        public void DevicesCarryUpdateInfoAndInCallState()
        {
            var wiring = OnBase();
            var teams = wiring.Softphones.Find(s => s is MSTeams);
            // A ringing call on the base's device makes the host send RING_ON to the base and
            // report Ringing.
            wiring.States.Get(SharedProvider.Id).UpdateState(new SoftphoneCallState("1", teams) { Ringing = true });

            var device = Json(wiring.Host.GetDevices()).Single();
            Assert.Equal(Key, (string)device["deviceId"]["key"]);
            Assert.Equal("7451", (string)device["modelNameFP"]);
            Assert.Equal("Ringing", (string)device["inCallState"]);
            Assert.Contains(Bases.Received(), l => l.StartsWith("cc RING_ON"));
            Assert.Equal("Ringing", (string)Json(wiring.Host.GetDevice(Key))["inCallState"]);
            wiring.States.Get(SharedProvider.Id).UpdateState(new SoftphoneCallState("1", teams) { Ended = true });
            // IsNullOrEmpty covers both an empty value and a missing property, since a missing key
            // casts to null.
            Assert.True(string.IsNullOrEmpty((string)Json(wiring.Host.GetDevice(Key))["inCallState"]));

            var testDevice = Json(OnTestDevices().Host.GetDevices()).Single(d => (string)d["modelNameFP"] == "3740");
            // The test provider's 3740 device has a newer firmware listed.
            Assert.Equal("72.0", (string)testDevice["newFirmwareVersionFP"]);
        }

        [Fact]
        public void SettingsCarryPhoneNamesLanguagesAndTheMergedServerConfig()
        {
            var host = OnBase().Host;
            ConfigsHelper.SaveServerConfig(new ConfigFromUpdateServer { DeviceId = Key, CheckSum = "base", DeviceSettings = new DeviceSettings { General = new GeneralSettings { AutoAnswer = true } } });
            // Saved under the headset's IPUI key, the same key that the registrations list shows.
            // The settings then carry this config's checksum, with autoMute from it and autoAnswer
            // from the base's config, so the two are merged.
            ConfigsHelper.SaveServerConfig(new ConfigFromUpdateServer { DeviceId = "0102030405", CheckSum = "headset", DeviceSettings = new DeviceSettings { General = new GeneralSettings { AutoMute = true } } });

            var settings = Json(host.GetSettings(Key));
            Assert.Equal("Desk phone EA40", (string)settings["general"]["ehsSettings"]["phoneName"]);
            Assert.Contains("Desk phone DIP", settings["phoneNames"].Values<string>());
            Assert.Equal(new[] { 1033, 1031, 1036 }, settings["voicePromptLanguages"].Values<int>().ToArray());
            Assert.Equal("headset", (string)settings["configFromServer"]["checkSum"]);
            Assert.True((bool)settings["configFromServer"]["deviceSettings"]["general"]["autoMute"]);
            Assert.True((bool)settings["configFromServer"]["deviceSettings"]["general"]["autoAnswer"]);

            var updated = Json(host.UpdateSettings(Key, "{ \"general\": { \"autoMute\": true, \"ehsSettings\": { \"phoneName\": \"Desk phone DIP\" } } }"));
            // Choosing a phone through UpdateSettings returns that phone's slider position in the
            // answer.
            Assert.Equal("E", (string)updated["general"]["ehsSettings"]["sliderPosition"]);
            Assert.True((bool)Json(host.GetSettings(Key))["general"]["autoMute"]);
        }

        [Fact]
        public void RegistrationsRestartAndFactoryReset()
        {
            var host = OnBase().Host;
            var registrations = Json(host.GetRegistrations(Key));
            Assert.Equal(2, registrations.Count());
            Assert.Equal("0102030405", (string)registrations[0]["ipui"]["key"]);
            Assert.True((bool)registrations[0]["isConnected"]);

            // Status answers are JSON strings, so the parsed token is compared with "Success".
            Assert.Equal("Success", (string)Json(host.ClearRegistrations(Key)));
            Assert.Empty(Json(host.GetRegistrations(Key)));

            ConfigsHelper.SaveServerConfig(new ConfigFromUpdateServer { DeviceId = Key, CheckSum = "base", DeviceSettings = new DeviceSettings() });
            Assert.Equal("Success", (string)Json(host.FactoryReset(Key)));
            // A factory reset replaces the saved server config's checksum with EMPTY_CHECKSUM.
            Assert.Equal(ConfigsHelper.EMPTY_CHECKSUM, ConfigsHelper.GetSavedServerConfig(SharedProvider.Id).CheckSum);

            Assert.Equal("Success", (string)Json(host.Restart(Key)));
            // The base's log line is matched exactly, including the trailing space.
            Assert.Contains("config Restart ", Bases.Received());
            // The base is away while it restarts, then back: the next test finds it there.
            Assert.True(Bases.WaitUntil(() => !HsHid.SimulatedBase.Present().Any()));
            Assert.True(Bases.WaitUntil(() => HsHid.SimulatedBase.Present().Any() && Json(host.GetDevices()).Count() == 1));
        }

        [Fact]
        public void FirmwareUpdateFromAFileRunsToCompletion()
        {
            var host = OnBase().Host;
            var started = new List<DeviceID>();
            int done = 0;
            host.OnFirmwareUpdateStarted += started.Add;
            host.OnFirmwareUpdateDone += () => done++;

            var file = Bases.FirmwareFile(SharedProvider.Folder, "host.fwu");
            // The header values come from the file written above; the size is the file's length in
            // bytes.
            var info = Json(host.GetFirmwareFileInfo(file));
            Assert.Equal(("host.fwu", 589L, "0D9A0113", "7451", "2025-11-30 14:05"),
                ((string)info["name"], (long)info["size"], (string)info["deviceId"], (string)info["modelName"], (string)info["buildTime"]));

            // Reads the base's firmware build date through the host, so it changes once the base
            // restarts on the new build.
            Func<string> build = () => (string)Json(host.GetDevice(Key))["firmwareBuildDateFP"];

            // A stopped update leaves the base's firmware as it was.
            Assert.Equal("Success", (string)Json(host.StartFirmwareUpdate(Key, file)));
            Assert.Equal(new[] { SharedProvider.Id }, started.ToArray());
            Assert.Equal("Success", (string)Json(host.StopFirmwareUpdate(Key)));
            // OnFirmwareUpdateDone is raised for a stopped update as well.
            Assert.Equal(1, done);
            Assert.Equal("2025-12-13 09:30", build());

            // A completed one restarts the base with the file's build.
            Assert.Equal("Success", (string)Json(host.StartFirmwareUpdate(Key, file)));
            Assert.True(Bases.WaitUntil(() => (string)Json(host.GetFirmwareUpdateStatus(Key))["state"] == "UpToDate", 15000));
            Assert.Equal(2, done);
            // GetDevice can fail while the base is away restarting; those tries count as not yet
            // done.
            Assert.True(Bases.WaitUntil(() => { try { return build() == "2025-11-30 14:05"; } catch (Exception) { return false; } }, 10000));
            Assert.Single(Json(host.GetDevices()));
        }

        [Fact]
        public void ApplicationSettingsAndSoftphoneState()
        {
            var host = OnTestDevices().Host;
            var app = Json(host.GetApplicationSettings());
            Assert.Equal("0.9.0.0", (string)app["version"]);
            Assert.Equal(Settings.Default.UpdatesCheckInterval, (string)app["updatesCheckInterval"]);
            var teams = app["softphones"].Single(s => (string)s["name"] == "Microsoft Teams");
            Assert.True((bool)teams["enabled"]);
            Assert.False((bool)teams["connected"]);
            Assert.False((bool)teams["canBeDisabled"]);
            // The entry whose name starts with this prefix may be disabled, unlike the one checked
            // above.
            Assert.True((bool)app["softphones"].Single(s => ((string)s["name"]).StartsWith("Galdevia one-X"))["canBeDisabled"]);

            Assert.Equal("Success", (string)Json(host.UpdateApplicationSettings("{ \"updatesCheckInterval\": \"Hour_48\", \"applicationLanguage\": \"en-US\" }")));
            // UpdateApplicationSettings writes through to Settings.Default.
            Assert.Equal("Hour_48", Settings.Default.UpdatesCheckInterval);

            // The name is taken from the settings answer, as the page would take it.
            var equinox = (string)app["softphones"].Single(s => ((string)s["name"]).StartsWith("Galdevia Equinox"))["name"];
            Assert.Equal("Success", (string)Json(host.UpdateSoftphoneState(equinox, true)));
            // Enabling removes SoftphoneName from DisabledSoftphones, and disabling adds it back.
            // This holds even though the name shown to the page only starts with the same text.
            Assert.DoesNotContain(GaldeviaEquinox.SoftphoneName, Settings.Default.DisabledSoftphones.Cast<string>());
            Assert.Equal("Success", (string)Json(host.UpdateSoftphoneState(equinox, false)));
            Assert.Contains(GaldeviaEquinox.SoftphoneName, Settings.Default.DisabledSoftphones.Cast<string>());
            Assert.False((bool)Json(host.GetApplicationSettings())["softphones"].Single(s => (string)s["name"] == equinox)["enabled"]);
        }

        [Fact]
        public void LicencesLogAndClose()
        {
            var wiring = OnTestDevices();
            Assert.Contains("MIT License", wiring.Host.GetThirdPartyLicenses());
            foreach (var level in new[] { "Trace", "Debug", "Info", "Warn", "Error" })
            {
                // Every level is accepted and answered with "Success".
                Assert.Equal("Success", (string)Json(wiring.Host.WriteLog(level, "page says " + level)));
            }
            int closed = wiring.Closed;
            wiring.Host.CloseApplication();
            // CloseApplication only calls the close callback, which is counted once per call.
            Assert.Equal(closed + 1, wiring.Closed);
        }

        [Fact]
        public void DeviceErrorsComeBackAsMessageAndType()
        {
            var host = OnBase().Host;
            // An unknown key comes back as an error object with errorType and message; no
            // exception is thrown.
            var error = Json(host.GetSettings("FFFFFFFFFF00"));
            Assert.Equal("ERROR_DEVICE_NOT_FOUND", (string)error["errorType"]);
            Assert.False(string.IsNullOrEmpty((string)error["message"]));

            // An empty key gives an error object as well.
            var empty = Json(host.GetDevice(""));
            Assert.NotNull(empty["errorType"]);
            Assert.NotNull(empty["message"]);
        }
    }
}
