/*
 * Drives the program's update code (HostInterop calls, UpdatesInfoCache, FileDownloader,
 * DevicesTracker and ConfigsHelper) against the Python update server, with a freshly plugged
 * sample base from SharedProvider. xUnit builds a new instance for each test, so each test gets
 * its own server and a fresh base, and the constructor points the static
 * UpdateChecker.UpdateServerUrl at that server. HostInterop answers with JSON strings: success is
 * the string "Success", and a failure is an object whose errorType names the error. The files each
 * test serves, laid out as firmware/<id>/<usb or ota>/<version>, setupTool/<version> or
 * configs/..., decide what the checks find.
 */
using Newtonsoft.Json.Linq;
using SetupTool.Helpers;
using SetupTool.Models;
using SetupTool.Updates;
using Xunit;

namespace SetupTool.Tests
{
    /// <summary>The program's update classes against the update-server stand-in on loopback.</summary>
    public class UpdateServerTests : IDisposable
    {
        private readonly UpdateServer server = new UpdateServer();
        /// <summary>
        /// Fresh plugs a new sample base into the one shared provider for every test instance.
        /// </summary>
        private readonly HostInterop host = new HostInterop(SharedProvider.Fresh());
        private readonly string key = SharedProvider.Id.Key;

        public UpdateServerTests()
        {
            UpdateChecker.UpdateServerUrl = server.Url;
        }

        public void Dispose() => server.Dispose();

        [Fact]
        public void NewerFirmwareOfBaseAndHeadsetShowsInTheDevicesUntilItIsRemoved()
        {
            // The 1.4.2 file matches the base's current version, so only 1.5.0 is offered for the
            // base; the ota file under 7452 is the headset's offer.
            var baseLink = server.Serve("firmware/7451/usb/1.5.0/base.fwu");
            server.Serve("firmware/7451/usb/1.4.2/same.fwu");
            server.Serve("firmware/7452/ota/2.2.0/headset.fwu");

            Assert.Equal("Success", (string)JToken.Parse(host.CheckFirmwareUpdate(key)));
            var device = JToken.Parse(host.GetDevices()).Single();
            // The FP fields carry the base's offer and the PP field the headset's; the URL must be
            // exactly the link that was served.
            Assert.Equal(("1.5.0", baseLink), ((string)device["newFirmwareVersionFP"], (string)device["newFirmwareVersionFPUrl"]));
            Assert.Equal("2.2.0", (string)device["newFirmwareVersionPP"]);

            // With the 1.5.0 folder gone, the next check must drop the FP offer and leave the
            // cached info UpToDate and marked Removed.
            Directory.Delete(Path.Combine(server.Root, "firmware", "7451", "usb", "1.5.0"), true);
            host.CheckFirmwareUpdate(key);
            device = JToken.Parse(host.GetDevices()).Single();
            Assert.Null(device["newFirmwareVersionFP"]);
            var info = UpdatesInfoCache.GetFirmwareUpdateInfo("7451", SharedProvider.Id, "1.4.2");
            Assert.Equal((Models.VersionState.UpToDate, true), (info.State, info.Removed));
            // Clears this device's cache so that later tests begin without these entries.
            UpdatesInfoCache.RemoveCacheForDevice(SharedProvider.Id);
        }

        [Fact]
        public void NewerApplicationShowsDownloadsAndItsInstallerGetsTheTenantUntilItIsRemoved()
        {
            // The version asked for is the entry assembly's: the program's, once ProgramTests has run it here.
            Assert.Equal("SetupTool", System.Reflection.Assembly.GetEntryAssembly().GetName().Name);
            // The 0.9.1 installer is a shell script that writes its arguments to
            // installer-args.txt in the server root, showing what the program passed; 0.9.0 is the
            // running version.
            var record = Path.Combine(server.Root, "installer-args.txt");
            var link = server.Serve("setupTool/0.9.1/SetupTool-0.9.1.sh", $"#!/bin/sh\necho \"$@\" > \"{record}\"\n");
            server.Serve("setupTool/0.9.0/SetupTool-0.9.0.sh");

            Assert.Equal("Success", (string)JToken.Parse(host.CheckApplicationUpdate()));
            var settings = JToken.Parse(host.GetApplicationSettings());
            Assert.Equal(("0.9.1", link), ((string)settings["newApplicationVersion"], (string)settings["newApplicationVersionUrl"]));
            // A newer application version starts its download, and the test waits until
            // FileDownloader reports it Done.
            Assert.True(Bases.WaitUntil(() => FileDownloader.GetDownloadStatus(link)?.State == FileDownloadState.Done));

            // The page runs the downloaded installer, which is told the tenant.
            var installer = FileDownloader.GetDownloadStatus(link).PathToFile;
            // The script must be made executable before RunAppInstaller can run it.
            System.Diagnostics.Process.Start("chmod", $"+x \"{installer}\"").WaitForExit();
            Assert.Equal("Success", (string)JToken.Parse(host.RunAppInstaller(installer)));
            Assert.True(Bases.WaitUntil(() => File.Exists(record) && File.ReadAllText(record).Length > 0));
            // The installer gets one argument: tenant= followed by the trimmed UpdateServerUrl
            // setting.
            Assert.Equal("tenant=" + Properties.Settings.Default.UpdateServerUrl.Trim(), File.ReadAllText(record).Trim());
            // Cancelling removes the downloaded installer along with its folder.
            host.CancelFileDownload(link);

            Directory.Delete(Path.Combine(server.Root, "setupTool", "0.9.1"), true);
            host.CheckApplicationUpdate();
            Assert.Null(JToken.Parse(host.GetApplicationSettings())["newApplicationVersion"]);
            // After the 0.9.1 folder is removed, the cached application info must be UpToDate and
            // flagged Removed.
            Assert.Equal((VersionState.UpToDate, true), (UpdatesInfoCache.GetApplicationUpdateInfo().State, UpdatesInfoCache.GetApplicationUpdateInfo().Removed));
        }

        [Fact]
        public void TrackerPostsTheBaseAndItsConnectedHeadsetWithTheTrackingHeaders()
        {
            var provider = SharedProvider.Fresh();
            // Single throws unless exactly one registration is connected and has an IPUI.
            var ipui = provider.GetRegistrations(SharedProvider.Id).Single(r => r.ConnectedAndHasIPUI()).IPUI;
            // tracked.log is read right after Stop, so the tracker's posts must be finished by the
            // time Stop returns.
            new DevicesTracker(provider).Stop();

            // Every tracked line ends with the same headers: osName is the literal Windows, while
            // osVersion comes from the OS the test runs on.
            var headers = $"appName=SetupTool appVersion=0.9.0.0 osName=Windows osVersion={Environment.OSVersion.VersionString} UDID={UUID.Current}";
            // Two lines, in this order: the base under 7451 at 1.4.2 with its own id as IPUI, then
            // the headset under 7452 at 2.1.0 with its IPUI.
            Assert.Equal(new[] { $"7451/{SharedProvider.Id}/1.4.2/IPUI/{SharedProvider.Id} {headers}", $"7452/{SharedProvider.Id}/2.1.0/IPUI/{ipui} {headers}" },
                File.ReadAllLines(Path.Combine(server.Root, "tracked.log")));
        }

        [Fact]
        public void ChangedConfigIsLoadedWithItsLanguageAsLcidAndAGoneOneIsCleared()
        {
            var provider = SharedProvider.Fresh();
            // Clearing the saved config first makes the served config count as new.
            ConfigsHelper.ClearServerConfig(SharedProvider.Id);
            server.Serve("configs/0123456789/config.json",
                "{ \"deviceSettings\": { \"general\": { \"autoAnswer\": true }, \"audioPrompt\": { \"voicePromptLanguage\": \"French (France)\" } } }");

            var device = provider.GetDevice(SharedProvider.Id).AddUpdateInfo();
            UpdatesInfoCache.LoadConfigFromServer(device, provider);
            Assert.True(device.ConfigFromServerIsNew);
            var saved = ConfigsHelper.GetSavedServerConfig(SharedProvider.Id);
            // The language name is stored as a Windows LCID, and French (France) is 1036.
            Assert.Equal(1036, saved.DeviceSettings.AudioPrompt.VoicePromptLanguage);
            Assert.True(saved.DeviceSettings.General.AutoAnswer);
            // The server logs every request with its API version, and the config must have been
            // fetched with version 2.0.
            Assert.Contains(File.ReadAllLines(Path.Combine(server.Root, "api-versions.log")), l => l.EndsWith("/config.json 2.0"));

            // Program applies the new config to the device.
            Assert.False(provider.GetSettings(SharedProvider.Id).General.AutoAnswer);
            // Calls Program's private static handler through reflection, applying the config the
            // same way the program does when a new one arrives.
            typeof(Program).GetMethod("UpdateMonitor_OnConfigUpdateAvailable", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { device, provider });
            Assert.True(provider.GetSettings(SharedProvider.Id).General.AutoAnswer);

            device = provider.GetDevice(SharedProvider.Id).AddUpdateInfo();
            UpdatesInfoCache.LoadConfigFromServer(device, provider);
            // Loading the same config a second time is not new, since the saved copy already
            // matches it.
            Assert.False(device.ConfigFromServerIsNew);

            // Removing the config from the server counts as a change and resets the saved config
            // to the empty checksum.
            Directory.Delete(Path.Combine(server.Root, "configs"), true);
            UpdatesInfoCache.LoadConfigFromServer(device, provider);
            Assert.True(device.ConfigFromServerIsNew);
            Assert.Equal(ConfigsHelper.EMPTY_CHECKSUM, ConfigsHelper.GetSavedServerConfig(SharedProvider.Id).CheckSum);
        }

        [Fact]
        public void FirmwareSignedWithTheDeveloperKeyPassesAChangedOrUnsignedOneFails()
        {
            // The firmware is served with fixed content; the helper below downloads through
            // HostInterop, waits for Done and returns the local path.
            var link = server.Serve("firmware/7451/usb/1.5.0/base.fwu", "firmware image");
            Func<string, string> download = url =>
            {
                host.StartFileDownload(url);
                Assert.True(Bases.WaitUntil(() => FileDownloader.GetDownloadStatus(url)?.State == FileDownloadState.Done));
                return FileDownloader.GetDownloadStatus(url).PathToFile;
            };
            var firmware = download(link);
            // The signature is fetched from the firmware link with .sig appended.
            var signature = download(link + ".sig");

            Assert.Equal("Success", (string)JToken.Parse(host.VerifyFirmware(firmware, signature)));
            // A successful check deletes the signature file, so a new one is downloaded before the
            // next check.
            Assert.False(File.Exists(signature));
            // One appended byte changes the image, so the signature no longer matches.
            File.AppendAllText(firmware, "!");
            signature = download(link + ".sig");
            Assert.Equal("ERROR_FWU_VERIFICATION_FAIL", (string)JToken.Parse(host.VerifyFirmware(firmware, signature))["errorType"]);
            // A signature path that does not exist gives a different error from a signature that
            // fails to match.
            Assert.Equal("ERROR_FWU_MISSING_SIGNATURE_FILE", (string)JToken.Parse(host.VerifyFirmware(firmware, signature + ".gone"))["errorType"]);
        }

        [Fact]
        public void DownloadsRunToDoneOrCancelAndServerErrorsReachThePage()
        {
            // 100000 bytes of 'x': progress must reach exactly 100 and the local file must have
            // the same size.
            var link = server.Serve("files-test/firmware.fwu", new string('x', 100000));
            Assert.Equal("Success", (string)JToken.Parse(host.StartFileDownload(link)));
            Assert.True(Bases.WaitUntil(() => (string)JToken.Parse(host.GetFileDownloadStatus(link))["state"] == "Done"));
            var status = JToken.Parse(host.GetFileDownloadStatus(link));
            Assert.Equal(100, (int)status["progressPercentage"]);
            Assert.Equal(100000, new FileInfo((string)status["pathToFile"]).Length);
            var folder = Path.GetDirectoryName((string)status["pathToFile"]);
            Assert.Equal("Success", (string)JToken.Parse(host.CancelFileDownload(link)));
            // Cancelling a finished download deletes its whole folder, not just the file.
            Assert.False(Directory.Exists(folder));

            // Nothing is served at this path, and the page must be told
            // ERROR_UPDATE_SERVER_FILE_REMOVED.
            var removed = server.Url + "files/nothing/here.fwu";
            host.StartFileDownload(removed);
            Assert.True(Bases.WaitUntil(() => FileDownloader.GetDownloadStatus(removed)?.State == FileDownloadState.Failed));
            Assert.Equal("ERROR_UPDATE_SERVER_FILE_REMOVED", (string)JToken.Parse(host.GetFileDownloadStatus(removed))["errorType"]);

            // No server listens on port 1 of loopback, so the check reports the general
            // ERROR_UPDATE_SERVER; the next test's constructor sets the URL again.
            UpdateChecker.UpdateServerUrl = "http://127.0.0.1:1/";
            Assert.Equal("ERROR_UPDATE_SERVER", (string)JToken.Parse(host.CheckFirmwareUpdate(key))["errorType"]);
        }
    }
}
