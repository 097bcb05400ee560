using DeviceDataProvider;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SetupTool.Properties;
using SetupTool.Softphones;
using SetupTool.Softphones.Galdevia;
using SetupTool.Softphones.MS;
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace SetupTool.Tests
{
    /// <summary>Softphones and the call-control bridge, built as Program builds them.</summary>
    public class SoftphonesTests
    {
        [Fact]
        public void EquinoxRegistersFollowsItsDeviceAndDrivesTheBaseThroughACall()
        {
            using (var equinox = new Equinox())
            {
                var softphone = equinox.Softphone;
                // This HostInterop is used only to read the softphones section of the application
                // settings JSON.
                var host = new HostInterop(equinox.Provider, null, equinox.Softphones, equinox.States);
                Assert.True(Bases.WaitUntil(() => softphone.Connected, 10000));
                Assert.True((bool)JToken.Parse(host.GetApplicationSettings())["softphones"].Single()["connected"]);

                // The active audio device is asked for; once it is the base, its calls are asked for.
                Assert.True(equinox.Saw("request ActiveAudioDeviceRequest"));
                Assert.True(equinox.Saw("request GetCallsRequest"));
                Assert.Equal(SharedProvider.Id, softphone.ActiveDeviceId);
                var reset = new[] { "RING_OFF", "MUTE_OFF", "HOLD_OFF", "HOOK_ON" };
                // Commands(0, 4) waits until at least four commands arrived; the whole list must
                // then be exactly the reset, so any extra command fails the comparison.
                Assert.Equal(reset, Equinox.Commands(0, reset.Length));

                // Compares everything after the reset, so each expected array repeats the earlier
                // steps and grows by what the last event added; if the wait times out,
                // Assert.Equal reports the difference.
                Action<string[]> onBase = expected => { Bases.WaitUntil(() => Equinox.Commands(reset.Length).SequenceEqual(expected)); Assert.Equal(expected, Equinox.Commands(reset.Length)); };
                // A brace in the caller's name is only text: the message and the ones after it arrive.
                equinox.Send("incoming Bob :-{");
                onBase(new[] { "RING_ON" });
                equinox.Send("established 1");
                // Answering the ringing call adds RING_OFF, then off hook with mute cleared.
                onBase(new[] { "RING_ON", "RING_OFF", "HOOK_OFF", "MUTE_OFF" });
                equinox.Send("held 1");
                // Holding the call adds on hook, mute cleared and the hold indicator on.
                onBase(new[] { "RING_ON", "RING_OFF", "HOOK_OFF", "MUTE_OFF", "HOOK_ON", "MUTE_OFF", "HOLD_ON" });
                // Both events are sent before checking: the five new commands are HOLD_OFF
                // HOOK_OFF MUTE_OFF for the resume, then HOOK_ON MUTE_OFF for the end.
                equinox.Send("established 1");
                equinox.Send("ended 1");
                onBase(new[] { "RING_ON", "RING_OFF", "HOOK_OFF", "MUTE_OFF", "HOOK_ON", "MUTE_OFF", "HOLD_ON", "HOLD_OFF", "HOOK_OFF", "MUTE_OFF", "HOOK_ON", "MUTE_OFF" });
                // Once the call ended, no call remains on the base's state.
                Assert.Equal("", equinox.Calls());

                // Error 500 (no established call) resets the active device; the next poll finds it again.
                var sent = Equinox.Commands().Length;
                equinox.Send("error 500");
                // The first wait catches the device being unbound; the second, with ten seconds,
                // covers the poll that finds it again.
                Assert.True(Bases.WaitUntil(() => !softphone.ActiveDeviceId.HasValue));
                Assert.True(Bases.WaitUntil(() => softphone.ActiveDeviceId == SharedProvider.Id, 10000));
                // Finding the device again sends the reset once more, counted from before the
                // error.
                Assert.Equal(reset, Equinox.Commands(sent, reset.Length));

                // Disabling unregisters and resets the base's call state.
                sent += reset.Length;
                // The counter now skips that second reset too, so the ring for this call is the
                // first command checked.
                equinox.Send("incoming Eve");
                Assert.True(Bases.WaitUntil(() => Equinox.Commands(sent).SequenceEqual(new[] { "RING_ON" })));
                softphone.Disable();
                Assert.True(equinox.Saw("request UnregisterRequest"));
                // Disabling sends the reset after the ring; Commands(sent, 5) waits for five and
                // Take(5) keeps the check to those five.
                Assert.Equal(new[] { "RING_ON" }.Concat(reset), Equinox.Commands(sent, 5).Take(5));
                Assert.True(Bases.WaitUntil(() => !softphone.Connected));
                Assert.False(softphone.ActiveDeviceId.HasValue);
            }
        }

        [Fact]
        public void HeadsetButtonsBecomeEquinoxRequestsOnTheCallsTheyActOn()
        {
            using (var equinox = new Equinox())
            {
                // Waiting for the calls request means the softphone has taken the base as its
                // device before any event is sent.
                Assert.True(equinox.Saw("request GetCallsRequest"));
                // A press, the request it gives, and the calls on the base once Equinox has answered.
                Action<string, string, string> press = (button, request, calls) =>
                {
                    var after = equinox.Lines.Length;
                    Bases.Press("cc " + button + " 0");
                    // Each request separated by '|' must appear after the press; their order among
                    // themselves is not checked, and a missing one is named in the failure
                    // message.
                    foreach (var line in request.Split('|')) Assert.True(equinox.Saw("request " + line, after), line);
                    Assert.True(Bases.WaitUntil(() => equinox.Calls() == calls), equinox.Calls());
                };
                Action<string, string> incoming = (id, calls) =>
                {
                    equinox.Send("incoming");
                    Assert.True(equinox.Saw("call " + id));
                    Assert.True(Bases.WaitUntil(() => equinox.Calls() == calls), equinox.Calls());
                };

                incoming("1", "1:ringing");
                press("HOOK_OFF_REQ", "AcceptRequest 1", "1:active");
                press("MUTE_ON_REQ", "MuteRequest 1 muted=true", "1:active");
                Assert.True(Bases.WaitUntil(() => equinox.States.Get(SharedProvider.Id).ActiveCalls[0].Muted));
                press("MUTE_OFF_REQ", "MuteRequest 1 muted=false", "1:active");
                press("HOLD_REQ", "HoldRequest 1 held=true", "1:held");
                press("RETRIEVE_REQ", "HoldRequest 1 held=false", "1:active");

                // A new call rings behind the active one: rejected, ignored, or taken with the active one held.
                incoming("2", "2:ringing,1:active");
                // Reject and ignore both end as IgnoreRequest, leaving only the active call.
                press("REJECT_REQ", "IgnoreRequest 2", "1:active");
                incoming("3", "3:ringing,1:active");
                press("IGNORE_REQ", "IgnoreRequest 3", "1:active");
                incoming("4", "4:ringing,1:active");
                // Only AcceptRequest 4 is checked as a request; call 1 must still end up held
                // behind it.
                press("HOLD_ACCEPT_REQ", "AcceptRequest 4", "4:active,1:held");

                // Swap holds the active call and resumes the held one.
                press("CALL_SWAP_REQ", "HoldRequest 4 held=true|HoldRequest 1 held=false", "1:active,4:held");

                // End-and-accept ends the active call and answers the ringing one.
                incoming("5", "5:ringing,1:active,4:held");
                // Call 1 is ended and call 5 answered, so the held call 4 stays behind the new
                // active one.
                press("END_ACCEPT_REQ", "TerminateRequest 1|AcceptRequest 5", "5:active,4:held");

                // Hook on ends the active call; then the held one.
                press("HOOK_ON_REQ", "TerminateRequest 5", "4:held");
                // With only the held call left, the same button ends it and the base has no calls.
                press("HOOK_ON_REQ", "TerminateRequest 4", "");
            }
        }

        [Fact]
        public void ResumeAndRemovalUnbindTheDeviceAndADisconnectDropsItsCalls()
        {
            using (var equinox = new Equinox())
            {
                var softphone = equinox.Softphone;
                Assert.True(equinox.Saw("request GetCallsRequest"));
                // The wait below expects five commands: the reset from taking the device, then
                // RING_ON for this call.
                equinox.Send("incoming");
                // The device chosen (its state reset), then the call ringing.
                Assert.True(Bases.WaitUntil(() => equinox.Calls() == "1:ringing" && Equinox.Commands().Length == 5));

                // Program's own handlers, over these softphones.
                Func<string, object[], object> program = (name, args) => typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
                // Program's handlers read these static fields, so they are pointed at this test's
                // softphones and a HostInterop over them before any handler runs.
                typeof(Program).GetField("softphonesList", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, equinox.Softphones);
                typeof(Program).GetField("hostInterop", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new HostInterop(equinox.Provider, null, equinox.Softphones, equinox.States));

                // After a resume, or a removal, the device is unbound and its state forgotten; it is
                // chosen again (its state reset) and its calls asked for and restored (ringing again).
                var reset = new[] { "RING_OFF", "MUTE_OFF", "HOLD_OFF", "HOOK_ON" };
                Action<string, object> unbound = (handler, args) =>
                {
                    var after = equinox.Lines.Length;
                    var sent = Equinox.Commands().Length;
                    // The handler is called as an event handler, with a null sender and the event
                    // arguments.
                    program(handler, new[] { null, args });
                    Assert.True(equinox.Saw("request GetCallsRequest", after));
                    // The reset followed by RING_ON shows the device was chosen again and the
                    // ringing call restored from the calls request.
                    Assert.True(Bases.WaitUntil(() => Equinox.Commands(sent).SequenceEqual(reset.Concat(new[] { "RING_ON" }))));
                    Assert.Equal((SharedProvider.Id, "1:ringing"), (softphone.ActiveDeviceId, equinox.Calls()));
                };
                unbound("SystemEvents_PowerModeChanged", new PowerModeChangedEventArgs(PowerModes.Resume));
                unbound("DeviceDataProvider_OnDeviceRemoved", new UsbDeviceEventArgs(SharedProvider.Id));

                // A softphone that goes away drops its calls, and the base is reset.
                var sent = Equinox.Commands().Length;
                equinox.Stop();
                Assert.True(Bases.WaitUntil(() => !softphone.Connected && equinox.Calls() == ""));
                Assert.Equal(reset, Equinox.Commands(sent, reset.Length));
            }
        }

        [Fact]
        public void EnablingOrDisablingFromTheApplicationSettingsIsKeptForTheNextStart()
        {
            // Starts disabled, so enabling from the settings is a change that has to be saved.
            using (var equinox = new Equinox(enable: false))
            {
                var name = equinox.Softphone.DisplayName;
                var host = new HostInterop(equinox.Provider, null, equinox.Softphones, equinox.States);
                // The next start reads the saved settings and registers its own softphones.
                Func<bool> enabledAtNextStart = () =>
                {
                    // Reload rereads the saved settings, dropping any value held only in memory,
                    // as a new start would see them.
                    Settings.Default.Reload();
                    var next = new SoftphonesList(equinox.Provider, new DeviceStatesList(equinox.Provider));
                    next.Register(new GaldeviaEquinox(equinox.Provider));
                    // Single() also checks that the new list holds just the one softphone
                    // registered here.
                    var enabled = next.Single().Enabled;
                    // This second list is switched off before returning; the test's own Equinox
                    // softphone is left as it is.
                    next.DisableAll(true);
                    return enabled;
                };

                // UpdateSoftphoneState returns a JSON string, here the string "Success".
                Assert.Equal("Success", (string)JToken.Parse(host.UpdateSoftphoneState(name, true)));
                Assert.True(equinox.Softphone.Enabled);
                Assert.True(enabledAtNextStart());
                // Disabling must be saved as well, so the next start reads it as disabled.
                host.UpdateSoftphoneState(name, false);
                Assert.False(equinox.Softphone.Enabled);
                Assert.False(enabledAtNextStart());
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
                // A copy of /bin/sleep named ms-teams gives a process with that name and nothing
                // else; the folder name is unique, so runs do not collide.
                File.Copy("/bin/sleep", program);
                // The argument keeps the process alive for 30 seconds, longer than the 15-second
                // wait below.
                using (var process = Process.Start(program, "30"))
                {
                    Assert.True(Bases.WaitUntil(() => teams.Connected && shown(), 15000));
                    // Killed rather than left to finish, so the disconnect is seen well within the
                    // next wait.
                    process.Kill();
                    process.WaitForExit();
                }
                Assert.True(Bases.WaitUntil(() => !teams.Connected && !shown(), 15000));
            }
            finally
            {
                // Runs even when an assertion fails, so the Teams softphone registered here does
                // not stay enabled.
                teams.Disable();
            }
        }
    }
}
