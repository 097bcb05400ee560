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
