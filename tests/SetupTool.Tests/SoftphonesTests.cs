using Newtonsoft.Json.Linq;
using SetupTool.Softphones;
using SetupTool.Softphones.MS;
using System.Diagnostics;
using Xunit;

namespace SetupTool.Tests
{
    public class SoftphonesTests
    {
        [Fact]
        public void EquinoxRegistersFollowsItsDeviceAndDrivesTheBaseThroughACall()
        {
            using (var equinox = new Equinox())
            {
                var softphone = equinox.Softphone;
                var host = new HostInterop(equinox.Provider, null, equinox.Softphones, equinox.States);
                Assert.True(Bases.WaitUntil(() => softphone.Connected, 10000), softphone.Enabled + string.Join("\n", equinox.Lines));
                Assert.True((bool)JToken.Parse(host.GetApplicationSettings())["softphones"].Single()["connected"]);

                // The active audio device is asked for; once it is the base, its calls are asked for.
                Assert.True(equinox.Saw("request ActiveAudioDeviceRequest"));
                Assert.True(equinox.Saw("request GetCallsRequest"));
                Assert.Equal(SharedProvider.Id, softphone.ActiveDeviceId);
                var reset = new[] { "RING_OFF", "MUTE_OFF", "HOLD_OFF", "HOOK_ON" };
                Assert.Equal(reset, Equinox.Commands());

                Action<string[]> base_ = expected => { Bases.WaitUntil(() => Equinox.Commands(4).SequenceEqual(expected)); Assert.Equal(expected, Equinox.Commands(4)); };
                equinox.Send("incoming Bob");
                base_(new[] { "RING_ON" });
                equinox.Send("established 1");
                base_(new[] { "RING_ON", "RING_OFF", "HOOK_OFF", "MUTE_OFF" });
                equinox.Send("held 1");
                base_(new[] { "RING_ON", "RING_OFF", "HOOK_OFF", "MUTE_OFF", "HOOK_ON", "MUTE_OFF", "HOLD_ON" });
                equinox.Send("established 1");
                equinox.Send("ended 1");
                base_(new[] { "RING_ON", "RING_OFF", "HOOK_OFF", "MUTE_OFF", "HOOK_ON", "MUTE_OFF", "HOLD_ON", "HOLD_OFF", "HOOK_OFF", "MUTE_OFF", "HOOK_ON", "MUTE_OFF" });
                Assert.Equal("", equinox.Calls());

                // Error 500 (no established call) resets the active device; the next poll finds it again.
                equinox.Send("error 500");
                Assert.True(Bases.WaitUntil(() => !softphone.ActiveDeviceId.HasValue));
                Assert.True(Bases.WaitUntil(() => softphone.ActiveDeviceId == SharedProvider.Id, 10000));

                // Disabling unregisters and resets the base's call state.
                var sent = Equinox.Commands().Length;
                equinox.Send("incoming Eve");
                Assert.True(Bases.WaitUntil(() => Equinox.Commands(sent).SequenceEqual(new[] { "RING_ON" })));
                softphone.Disable();
                Assert.True(equinox.Saw("request UnregisterRequest"));
                Assert.Equal(new[] { "RING_ON" }.Concat(reset), Equinox.Commands(sent).Take(5));
                Assert.True(Bases.WaitUntil(() => !softphone.Connected));
                Assert.False(softphone.ActiveDeviceId.HasValue);
            }
        }

        [Fact]
        public void TeamsIsConnectedWhileAnMsTeamsProcessRuns()
        {
            var provider = new TestDeviceDataProvider();
            var states = new DeviceStatesList(provider);
            var softphones = new SoftphonesList(provider, states);
            var teams = new MSTeams();
            softphones.Register(teams);
            var host = new HostInterop(provider, null, softphones, states);
            Func<bool> shown = () => (bool)JToken.Parse(host.GetApplicationSettings())["softphones"].Single(s => (string)s["name"] == teams.DisplayName)["connected"];
            try
            {
                Assert.False(shown());

                // Any process named ms-teams is Teams.
                var program = Path.Combine(Path.GetTempPath(), "teams-" + Guid.NewGuid().ToString("N"), "ms-teams");
                Directory.CreateDirectory(Path.GetDirectoryName(program));
                File.Copy("/bin/sleep", program);
                using (var process = Process.Start(program, "30"))
                {
                    Assert.True(Bases.WaitUntil(() => teams.Connected && shown(), 15000));
                    process.Kill();
                    process.WaitForExit();
                }
                Assert.True(Bases.WaitUntil(() => !teams.Connected && !shown(), 15000));
            }
            finally
            {
                teams.Disable();
            }
        }
    }
}
