/*
 * Starts the program in its own process through AppProcess and checks what its log files show
 * afterwards. The checks cover the headers written at start, a second start that passes its
 * arguments to the running instance and exits, -archive rolling both logs, a headset mute press
 * reaching the base's state, and a corrupt user.config being restored at the next start. Each test
 * polls the logs with Bases.WaitUntil and a time limit instead of sleeping for a fixed time.
 */
using System.Xml.Linq;
using Xunit;

namespace SetupTool.Tests
{
    /// <summary>The program started as its users start it.</summary>
    public class StartTests
    {
        [Fact]
        public void StartWritesLogHeadersAndCallControlToItsOwnFile()
        {
            using (var app = new AppProcess())
            {
                app.Start();
                // Every test first waits for the "Displaying the form" line, so its checks run
                // only once startup has reached the form.
                Assert.True(Bases.WaitUntil(() => app.Log().Contains("Displaying the form"), 30000));

                // Both logs must open with the same header; the build date after it changes from
                // build to build, so only this prefix is compared.
                var header = "-------- Application Version:0.9.0.0, Build date:";
                Assert.StartsWith(header, app.Log());
                Assert.StartsWith(header, app.Log("CallControl.log"));
                // The start message goes to CallControl.log only: the main log must not carry it,
                // nor any line marked ERROR.
                Assert.Contains("Starting the application. Version:0.9.0.0", app.Log("CallControl.log"));
                Assert.DoesNotContain("Starting the application", app.Log());
                Assert.DoesNotContain(" ERROR ", app.Log());
            }
        }

        [Fact]
        public void SecondStartForwardsItsArgumentsAndExits()
        {
            using (var app = new AppProcess())
            {
                // The first instance gets no -trace argument, so its log must not yet mention a
                // trace level.
                app.Start("-hide");
                Assert.True(Bases.WaitUntil(() => app.Log().Contains("Displaying the form"), 30000));
                Assert.DoesNotContain("Setting trace level", app.Log());

                // The second start returns its own process, which must exit within 20 s while the
                // first instance logs the arguments it received.
                var second = app.Start("-trace", "d", "-marker");
                Assert.True(second.WaitForExit(20000));

                Assert.True(Bases.WaitUntil(() => app.Log().Contains("Trace Marker"), 10000));
                Assert.Contains("Read arguments -trace d -marker", app.Log());
                Assert.Contains("Setting trace level to Debug", app.Log());
                // A second "Displaying the form" line in the one log shows the form was shown
                // again after the arguments arrived.
                Assert.True(Bases.WaitUntil(() => app.Log().Split('\n').Count(l => l.Contains("Displaying the form")) == 2, 10000));
            }
        }

        [Fact]
        public void SecondStartKeepsTheDefaultsAndArchivesBothLogsOnRequest()
        {
            using (var app = new AppProcess())
            {
                var first = app.Start("-hide");
                Assert.True(Bases.WaitUntil(() => app.Log().Contains("Displaying the form"), 30000));
                // Killing the first instance lets the next -hide start run as a first instance
                // instead of passing its arguments on.
                first.Kill();
                first.WaitForExit();

                app.Start("-hide");
                Assert.True(Bases.WaitUntil(() => app.Log().Split('\n').Count(l => l.Contains("Displaying the form")) == 2, 30000));
                // -archive is handed to the running instance like any second start, so this
                // process must exit on its own within 20 s.
                Assert.True(app.Start("-archive").WaitForExit(20000));

                // Archiving moves each log to its .0 file and starts a new one; the old
                // CallControl log and the new one both carry the manual-archive note.
                Assert.True(Bases.WaitUntil(() => File.Exists(Path.Combine(app.LogFolder, "SetupTool.0.log")) && File.Exists(Path.Combine(app.LogFolder, "CallControl.0.log")), 20000));
                Assert.Contains("Manual request for archive: This file will be archived", app.Log("CallControl.0.log"));
                Assert.Contains("Manual request for archive: New log file created", app.Log("CallControl.log"));
            }
        }

        [Fact]
        public void HeadsetMutePressMutesTheBasesCaptureEndpoint()
        {
            using (var app = new AppProcess())
            {
                app.Start("-hide");
                Assert.True(Bases.WaitUntil(() => app.Log().Contains("Displaying the form"), 30000));
                // Bases.Press and Bases.State are given this folder so they act on the base that
                // the started program sees.
                var folder = Path.Combine(app.Home, "hsbase");

                Bases.Press("us MUTE_ON_REQ", folder: folder);
                Assert.True(Bases.WaitUntil(() => Bases.State("mute.capture", folder: folder) == "True", 10000));
                // Only the capture endpoint is muted; no render state is written, so it reads as
                // null.
                Assert.Null(Bases.State("mute.render", folder: folder));
            }
        }

        [Fact]
        public void CorruptUserConfigIsReplacedAtTheNextStart()
        {
            using (var app = new AppProcess())
            {
                var first = app.Start();
                // user.config is searched for under the whole home tree and is null until the
                // program has written it.
                Func<string> userConfig = () => Directory.GetFiles(app.Home, "user.config", SearchOption.AllDirectories).FirstOrDefault();
                Assert.True(Bases.WaitUntil(() => userConfig() != null && app.Log().Contains("Displaying the form"), 30000));
                first.Kill();
                first.WaitForExit();
                // Inserting an unclosed element after <userSettings> makes the file invalid XML
                // for the next start.
                File.WriteAllText(userConfig(), File.ReadAllText(userConfig()).Replace("<userSettings>", "<userSettings><broken"));

                app.Start();
                Assert.True(Bases.WaitUntil(() => app.Log().Contains("Configs were restored from backup because of config file corruption."), 30000));
                Assert.True(Bases.WaitUntil(() => app.Log().Split('\n').Count(l => l.Contains("Displaying the form")) == 2, 30000));
                // Load throws if the replaced file is still not well-formed XML.
                XDocument.Load(userConfig());
            }
        }
    }
}
