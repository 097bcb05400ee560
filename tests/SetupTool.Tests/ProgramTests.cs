using CefSharp.WinForms;
using DeviceDataProvider;
using Newtonsoft.Json.Linq;
using SetupTool.Properties;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Xunit;

namespace SetupTool.Tests
{
    /// <summary>The program run in this process, so its tray menu and window can be reached.</summary>
    public class ProgramTests
    {
        internal static T Field<T>(string name) => (T)typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>Runs on the program's UI thread, through the form that lives there for the whole run.</summary>
        private static T OnUi<T>(Func<T> func) => (T)Field<Form>("keepUIThreadForm").Invoke(func);

        /// <summary>A system-menu command, as Windows sends it to the window.</summary>
        private static void SysCommand(int id) => OnUi(() =>
        {
            var message = Message.Create(Program.MainForm.Handle, 0x0112, (IntPtr)id, IntPtr.Zero);
            typeof(Main).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Program.MainForm, new object[] { message });
            return true;
        });

        /// <summary>
        /// Runs the program on this thread, executed as the entry assembly as when it is started,
        /// while the driver works it from beside it with its tray menu; then Exit is clicked.
        /// </summary>
        internal static void RunProgram(Action<List<ToolStripItem>> drive)
        {
            Exception failure = null;
            bool exitClicked = false;
            var driver = new Thread(() =>
            {
                try
                {
                    Assert.True(Bases.WaitUntil(() => Program.MainForm != null, 30000));
                    var tray = Program.sysTrayMenu.trayIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().ToList();
                    drive(tray);

                    exitClicked = true;
                    OnUi(() => { tray[1].PerformClick(); return true; });
                }
                catch (Exception e)
                {
                    failure = e;
                    if (!exitClicked) Field<Form>("keepUIThreadForm").BeginInvoke((Action)(() =>
                    {
                        if (Program.IsGUIAvailable) Program.MainForm.ConfirmedFormClose();
                        Application.Exit();
                    }));
                }
            });
            driver.Start();

            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetupTool.exe"), new[] { "-hide", "-test" });

            Assert.True(driver.Join(10000));
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            Assert.True(exitClicked);
            Assert.True(Program.MainForm.IsDisposed);
        }

        [Fact]
        public void HiddenStartOpensFromTheTrayAndExitEndsTheProgram()
        {
            RunProgram(tray =>
            {
                Assert.Equal(new[] { "Open", "Exit" }, tray.Select(i => i.Text).ToArray());
                Assert.False(OnUi(() => Program.MainForm.Visible));

                OnUi(() => { tray[0].PerformClick(); return true; });
                Assert.True(Bases.WaitUntil(() => OnUi(() => Program.MainForm.Visible)));
                var browser = OnUi(() => Program.MainForm.Controls.OfType<ChromiumWebBrowser>().Single());
                Assert.True(Bases.WaitUntil(() => browser.Content != null));
                Assert.StartsWith("embed://Embed/index.html", browser.Address);
                Assert.Contains("function confirmApplicationClosing()", browser.Content);
                Assert.True(browser.JavascriptObjectRepository.IsBound("host"));

                var host = Field<HostInterop>("hostInterop");
                Func<string, bool> sent = script => Bases.WaitUntil(() => { lock (browser.Scripts) return browser.Scripts.Contains(script); });

                // A plain close only asks the page.
                Assert.True(Bases.WaitUntil(() => { OnUi(() => { Program.MainForm.Close(); return true; }); return sent("confirmApplicationClosing();"); }));
                Assert.False(Program.MainForm.IsDisposed);

                // Test mode: hot-plug and smart-release toggle from the system menu reach the page.
                var first = DeviceID.FromSerialNumber("2739000205");
                Func<JToken> devices = () => JToken.Parse(host.GetDevices());
                SysCommand(4);
                Assert.True(sent($"removeDevice(\"{first.Key}\");"));
                Assert.DoesNotContain(devices(), d => (string)d["deviceId"]["key"] == first.Key);
                SysCommand(4);
                Assert.True(sent($"addDevice(\"{first.Key}\");"));
                Assert.Contains(devices(), d => (string)d["deviceId"]["key"] == first.Key);
                SysCommand(4 + 11);
                Assert.True(Bases.WaitUntil(() => (string)devices().Single(d => (string)d["modelNameFP"] == "7146" && d["smartReleaseHeadset"] != null && (string)d["deviceId"]["serialNumber"] == "714600F10E")["smartReleaseHeadset"] == "Stereo"));
                Assert.True(sent("refreshDevices();"));
                host.ClearRegistrations(first.Key);
                Assert.True(sent($"refreshDeviceSettings(\"{first.Key}\");"));

                // Settings changes go through Settings.PropertyChanged: the interval restarts
                // the update timer (which raises it to 24 hours), the language sets the UI culture.
                host.UpdateApplicationSettings("{ \"updatesCheckInterval\": \"Hour_6\", \"applicationLanguage\": \"de-DE\" }");
                Assert.Equal("Hour_24", Settings.Default.UpdatesCheckInterval);
                Assert.Equal("de-DE", Thread.CurrentThread.CurrentUICulture.Name);
                host.UpdateApplicationSettings("{ \"applicationLanguage\": \"en-US\" }");

                var key = host.DataProvider.GetDevices().First().DeviceId.Key;
                Assert.Equal("\"Success\"", host.StartFirmwareUpdate(key, "base.fwu"));
                Assert.False(tray[1].Enabled);
                host.StopFirmwareUpdate(key);
                Assert.True(tray[1].Enabled);

                // "Check for updates" from the system menu: a newer firmware on the update server shows in the devices.
                using (var server = new UpdateServer())
                {
                    Updates.UpdateChecker.UpdateServerUrl = server.Url;
                    var link = server.Serve("firmware/7114/usb/72.1/base.fwu");
                    Func<JToken> device = () => devices().Single(d => (string)d["deviceId"]["serialNumber"] == "711400F10E");
                    Assert.Null(device()["newFirmwareVersionFP"]);
                    SysCommand(3);
                    Assert.True(Bases.WaitUntil(() => (string)device()["newFirmwareVersionFPUrl"] == link, 15000));
                    Assert.Equal("72.1", (string)device()["newFirmwareVersionFP"]);
                }

                // Equinox, enabled from the application settings, registers with the softphone and shows connected.
                using (var equinox = new Equinox(wired: false))
                {
                    Func<JToken> shown = () => JToken.Parse(host.GetApplicationSettings())["softphones"].Single(s => ((string)s["name"]).StartsWith("Galdevia Equinox"));
                    Assert.False((bool)shown()["connected"]);
                    host.UpdateSoftphoneState((string)shown()["name"], true);
                    Assert.True(equinox.Saw("request RegisterRequest"));
                    Assert.True(Bases.WaitUntil(() => (bool)shown()["connected"]));
                    Assert.True(sent("refreshApplicationSettings();"));
                    host.UpdateSoftphoneState((string)shown()["name"], false);
                    Assert.True(equinox.Saw("request UnregisterRequest"));
                }

                // The page's confirmation closes the window.
                host.CloseApplication();
                Assert.True(Bases.WaitUntil(() => Program.MainForm.IsDisposed || !OnUi(() => Program.MainForm.Visible)));
            });
        }
    }

    /// <summary>
    /// The program run again in an application domain of its own, so with statics of its own,
    /// after ProgramTests' run.
    /// </summary>
    public class SecondRunTests
    {
        [Fact]
        public void ExitWithEquinoxEnabledAndNoFirmwareUpdateUnregistersIt()
        {
            var domain = AppDomain.CreateDomain("second run", null, AppDomain.CurrentDomain.SetupInformation);
            domain.DoCallBack(ExitWithEquinoxEnabled);
            var failure = (string)domain.GetData("failure");
            Assert.True(failure == null, failure);
        }

        private static void ExitWithEquinoxEnabled()
        {
            try
            {
                using (var equinox = new Equinox(wired: false))
                {
                    ProgramTests.RunProgram(tray =>
                    {
                        var host = ProgramTests.Field<HostInterop>("hostInterop");
                        var name = (string)JToken.Parse(host.GetApplicationSettings())["softphones"].Single(s => ((string)s["name"]).StartsWith("Galdevia Equinox"))["name"];
                        host.UpdateSoftphoneState(name, true);
                        Assert.True(equinox.Saw("request RegisterRequest"));
                    });
                    Assert.True(equinox.Saw("request UnregisterRequest"));
                }
            }
            catch (Exception e)
            {
                AppDomain.CurrentDomain.SetData("failure", e.ToString());
            }
        }
    }
}
