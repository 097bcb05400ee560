/*
 * Defines the call-state model shared by softphone adapters and the device. CallStateBase holds
 * six flags and derives Priority. SoftphoneCallState adds a UID and an owning softphone, with
 * value equality. SoftphoneMultiCallState bundles several call states. Equality drives duplicate
 * suppression and list lookups in DeviceMultiCallState.
 */
using Newtonsoft.Json;
using SetupTool.Softphones;
using System.Collections.Generic;


namespace SetupTool.CallControl
{
    public abstract class CallStateBase
    {
        public bool Ringing { get; set; } = false;

        public bool Outgoing { get; set; } = false;

        public bool InCall { get; set; } = false;

        public bool Muted { get; set; } = false;

        public bool Held { get; set; } = false;

        public bool Ended { get; set; } = false;

        /// <summary>
        /// Lower means more urgent: ringing 1, connected and unheld 2, held 3, anything else 4.
        /// Ringing is checked first, so a ringing call that is also InCall still gets 1.
        /// </summary>
        public int Priority
        {
            get
            {
                if (Ringing)
                    return 1;
                if (InCall && !Held)
                    return 2;
                if (InCall)
                    return 3;
                return 4;
            }
        }
    }

    /// <summary>
    /// Multi call state for Softphone adapters, contains prioritized list of call states for current softphone
    /// </summary>
    public class SoftphoneMultiCallState : SoftphoneCallState
    {
        /// <summary>
        /// Kept in the order AddState appends them; no sorting or de-duplication happens here.
        /// </summary>
        public List<SoftphoneCallState> CallStates { get; set; }

        public SoftphoneMultiCallState() : base()
        {
            CallStates = new List<SoftphoneCallState>();
        }

        public void AddState(SoftphoneCallState callState)
        {
            CallStates.Add(callState);
        }
    }

    /// <summary>
    /// Call state for Softphone adapters, indicates current call state considering also held and ringing calls
    /// </summary>
    public class SoftphoneCallState : CallStateBase
    {
        public string UID { get; set; }


        /// <summary>
        /// Skipped by Newtonsoft serialization, so serializing a state does not walk into the
        /// softphone object.
        /// </summary>
        [JsonIgnore]
        public SoftphoneBase Softphone { get; set; }

        /// <summary>
        /// Leaves UID null; only subclasses can use it.
        /// </summary>
        protected SoftphoneCallState() : base()
        {
        }

        public SoftphoneCallState(string uid, SoftphoneBase softphone) : base()
        {
            UID = uid;
            Softphone = softphone;
        }

        /// <summary>
        /// Copies every flag, the UID and the same Softphone reference; Priority needs no copy
        /// because it is derived.
        /// </summary>
        public SoftphoneCallState(SoftphoneCallState fromState) : base()
        {
            Ringing = fromState.Ringing;
            InCall = fromState.InCall;
            Outgoing = fromState.Outgoing;
            Muted = fromState.Muted;
            Held = fromState.Held;
            Ended = fromState.Ended;
            UID = fromState.UID;
            Softphone = fromState.Softphone;
        }

        /// <summary>
        /// Softphone is not compared, so two states with the same UID and flags are equal whichever
        /// softphone they came from. Priority follows from Ringing, InCall and Held, so it never
        /// decides the result, which lets GetHashCode omit it.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as SoftphoneCallState;
            if (other == null)
            {
                return false;
            }
            return UID == other.UID &&
                   Ringing == other.Ringing &&
                   InCall == other.InCall &&
                   Outgoing == other.Outgoing &&
                   Muted == other.Muted &&
                   Held == other.Held &&
                   Ended == other.Ended &&
                   Priority == other.Priority;
        }

        /// <summary>
        /// For example "c1: Ringing, !InCall, !Outgoing, !Muted, !Held, !Ended, Priority 1".
        /// </summary>
        public override string ToString()
        {
            return $"{UID}: " +
                $"{(Ringing ? "Ringing, " : "!Ringing, ")}" +
                $"{(InCall ? "InCall, " : "!InCall, ")}" +
                $"{(Outgoing ? "Outgoing, " : "!Outgoing, ")}" +
                $"{(Muted ? "Muted, " : "!Muted, ")}" +
                $"{(Held ? "Held, " : "!Held, ")}" +
                $"{(Ended ? "Ended, " : "!Ended, ")}" +
                $"Priority {Priority}";
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(UID, Ringing, InCall, Outgoing, Muted, Held, Ended);
        }
    }
}
