using CefSharp.WinForms;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Xunit;

namespace SetupTool.Tests
{
    /// <summary>The program run in this process, so its tray menu and window can be reached.</summary>
    public class ProgramTests
    {
        private static T Field<T>(string name) => (T)typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>Runs on the program's UI thread, through the form that lives there for the whole run.</summary>
        private static T OnUi<T>(Func<T> func) => (T)Field<Form>("keepUIThreadForm").Invoke(func);

        [Fact]
        public void HiddenStartOpensFromTheTrayAndExitEndsTheProgram()
        {
            Exception failure = null;
            bool exitClicked = false;
            var driver = new Thread(() =>
            {
                try
                {
                    Assert.True(Bases.WaitUntil(() => Program.MainForm != null, 30000));

                    var tray = Program.sysTrayMenu.trayIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().ToList();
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
                    var key = host.DataProvider.GetDevices().First().DeviceId.Key;
                    Assert.Equal("\"Success\"", host.StartFirmwareUpdate(key, "base.fwu"));
                    Assert.False(tray[1].Enabled);
                    host.StopFirmwareUpdate(key);
                    Assert.True(tray[1].Enabled);

                    exitClicked = true;
                    OnUi(() => { tray[1].PerformClick(); return true; });
                }
                catch (Exception e)
                {
                    failure = e;
                    if (!exitClicked) Field<Form>("keepUIThreadForm").BeginInvoke((Action)Application.Exit);
                }
            });
            driver.Start();

            // The program runs on this thread, executed as the entry assembly, as when it is started.
            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetupTool.exe"), new[] { "-hide", "-test" });

            Assert.True(driver.Join(10000));
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            Assert.True(exitClicked);
            Assert.True(Program.MainForm.IsDisposed);
        }
    }
}
