using SetupTool.CallControl;
using Xunit;

namespace SetupTool.Tests
{
    /// <summary>The call-waiting rules of DeviceMultiCallState, as commands on the simulated base.</summary>
    public class DeviceMultiCallStateTests
    {
        private readonly DeviceMultiCallState state = new DeviceMultiCallState(SharedProvider.Id, SharedProvider.Fresh());
        private int seen;

        /// <summary>A call state from flags: ringing, active, held, outgoing, muted, ended.</summary>
        private static SoftphoneCallState Call(string id, string flags) => new SoftphoneCallState(id, null)
        {
            Ringing = flags.Contains("ringing"),
            InCall = flags.Contains("active") || flags.Contains("held") || flags.Contains("outgoing"),
            Held = flags.Contains("held"),
            Outgoing = flags.Contains("outgoing"),
            Muted = flags.Contains("muted"),
            Ended = flags.Contains("ended"),
        };

        /// <summary>Asserts the commands the base received since the last check, and the calls in their order.</summary>
        private void Expect(string commands, string calls)
        {
            Bases.WaitUntil(() => string.Join(" ", Equinox.Commands(seen)) == commands, 2000);
            Assert.Equal(commands, string.Join(" ", Equinox.Commands(seen)));
            seen = Equinox.Commands().Length;
            Assert.Equal(calls, Equinox.Calls(state));
        }

        private void Update(string id, string flags, string commands, string calls)
        {
            state.UpdateState(Call(id, flags));
            Expect(commands, calls);
        }

        [Fact]
        public void IncomingCallsRingAndAnsweringOneHoldsTheActiveCallOrDropsAnOutgoingOne()
        {
            Update("1", "ringing", "RING_ON", "1:ringing");
            Update("1", "ringing", "", "1:ringing");
            // A ringing call reported again with another change keeps its place and rings no more.
            Update("1", "ringing muted", "", "1:ringing");
            Update("1", "active", "RING_OFF HOOK_OFF MUTE_OFF", "1:active");
            // A new incoming call always rings, in front of the active one.
            Update("2", "ringing", "RING_ON", "2:ringing,1:active");
            Update("2", "active", "HOLD_ON MUTE_OFF RING_OFF", "2:active,1:held");
            // A new active (outgoing) call holds the active one too.
            Update("3", "outgoing", "HOLD_ON MUTE_OFF", "3:active,2:held,1:held");
            // An outgoing call gets no update once another is answered: it is dropped.
            Update("4", "ringing", "RING_ON", "4:ringing,3:active,2:held,1:held");
            Update("4", "active", "RING_OFF", "4:active,2:held,1:held");
        }

        [Fact]
        public void HoldingAndResumingMoveCallsBetweenActiveAndHeld()
        {
            Update("1", "active", "HOOK_OFF MUTE_OFF", "1:active");
            Update("2", "ringing", "RING_ON", "2:ringing,1:active");
            Update("3", "ringing", "RING_ON", "3:ringing,2:ringing,1:active");
            // Answering one stops the ring; the other rings silently behind the active call.
            Update("3", "active", "HOLD_ON MUTE_OFF RING_OFF", "3:active,2:ringing,1:held");
            // Active to held goes on hook, in front of the held calls, and the silent call rings.
            Update("3", "held", "HOOK_ON MUTE_OFF HOLD_ON RING_ON", "2:ringing,3:held,1:held");
            Update("2", "ended", "RING_OFF", "3:held,1:held");
            // Held to active, while another call stays held, keeps the hold indicator.
            Update("1", "active muted", "HOOK_OFF MUTE_ON", "1:active,3:held");
            // Resuming a held call holds the active one.
            Update("3", "active", "HOOK_ON MUTE_OFF HOLD_ON HOOK_OFF MUTE_OFF", "3:active,1:held");
            // The last held call ends: the hold indicator is cleared.
            Update("1", "ended", "HOLD_OFF", "3:active");
        }

        [Fact]
        public void EachKindOfEndLeavesTheDeviceOnTheNextCall()
        {
            Update("1", "active", "HOOK_OFF MUTE_OFF", "1:active");
            Update("2", "ringing", "RING_ON", "2:ringing,1:active");
            // The first ringing call ends behind an active call: the ring stops, the active call goes first.
            Update("2", "ended", "RING_OFF", "1:active");
            Update("3", "ringing", "RING_ON", "3:ringing,1:active");
            // The active call ends: on hook, and the waiting call rings.
            Update("1", "ended", "HOOK_ON MUTE_OFF RING_ON", "3:ringing");
            Assert.False(state.InCall);
            Update("3", "active", "RING_OFF HOOK_OFF MUTE_OFF", "3:active");
            Update("3", "held", "HOOK_ON MUTE_OFF HOLD_ON", "3:held");
            // The last held call ends: the hold indicator is cleared and the device is idle.
            Update("3", "ended", "HOLD_OFF", "");
            Assert.False(state.InCall || state.Held);
            // A lone ringing call that ends stops the ring.
            Update("4", "ringing", "RING_ON", "4:ringing");
            Update("4", "ended", "RING_OFF", "");
        }

        [Fact]
        public void MuteFollowsTheCallAndAnOutgoingCallAnsweredByThePeerSendsNothing()
        {
            Update("1", "outgoing", "HOOK_OFF MUTE_OFF", "1:active");
            Update("1", "active", "", "1:active");
            Assert.False(state.ActiveCalls[0].Outgoing);
            Update("1", "active muted", "MUTE_ON", "1:active");
            Update("1", "active", "MUTE_OFF", "1:active");
        }

        [Fact]
        public void RestoringSeveralCallsPutsTheHeldOnesFirstAndTheMostUrgentInFront()
        {
            state.RestoreState(Call("1", "held"), Call("2", "ringing"), Call("3", "active muted"), Call("4", "held"));
            Expect("HOOK_ON MUTE_OFF HOLD_ON HOOK_OFF MUTE_ON RING_ON", "2:ringing,3:active,4:held,1:held");
            state.ResetStateToDefault();
            Expect("RING_OFF MUTE_OFF HOLD_OFF HOOK_ON", "");
        }
    }
}
