/*
 * Mirrors a set of softphone calls onto one device. Each incoming SoftphoneCallState is matched by
 * UID against ActiveCalls, classified as a transition, and turned into device commands (ring,
 * hook, mute, hold) through IDeviceDataProvider. The inherited Ringing, InCall, Muted and Held
 * flags track what was sent. UpdateState is the entry point and runs under SyncLock. RestoreState
 * replays a saved list through it, while SwapCalls, EndAndAccept, RejectCall and EndHeldCall apply
 * user actions directly. The order of ActiveCalls carries meaning, since the lookups return the
 * first match in list order.
 */
using NLog;
using SetupTool.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceDataProvider;

namespace SetupTool.CallControl
{
    public class DeviceMultiCallState : DeviceState
    {
        /// <summary>
        /// Passed, with a second argument of 0, to every provider call in this class.
        /// </summary>
        private readonly DeviceID DeviceId;
        /// <summary>
        /// The front of the list is the call the device currently reflects: new ringing and newly
        /// active calls go to index 0, and displaced calls move toward the held group at the back.
        /// IndexOf and Remove use SoftphoneCallState.Equals, which compares UID and all flags, so
        /// entries are matched by value rather than by reference.
        /// </summary>
        public List<SoftphoneCallState> ActiveCalls { get; private set; }
        /// <summary>
        /// Public so DeviceStatePresenter can lock the same object and read the flags as one
        /// consistent snapshot; inside this class only UpdateState takes it.
        /// </summary>
        public object SyncLock = new object();
        /// <summary>
        /// Each device command is traced as "PC-&gt;Target: &lt;command&gt; &lt;UID&gt;".
        /// </summary>
        private static readonly Logger logger = LogManager.GetLogger("callControl");
        private readonly IDeviceDataProvider deviceDataProvider;

        /// <summary>
        /// Starts with no calls and all inherited flags false; nothing is sent to the device until
        /// an update or action arrives.
        /// </summary>
        public DeviceMultiCallState(DeviceID deviceId, IDeviceDataProvider deviceDataProvider)
        {
            this.DeviceId = deviceId;
            this.deviceDataProvider = deviceDataProvider;
            this.ActiveCalls = new List<SoftphoneCallState>();
        }

        /// <summary>
        /// Held calls are loaded first through RestoreHeldCalls because UpdateState has no branch
        /// for a call first seen as held and would ignore it. The rest go through UpdateState in
        /// descending Priority, so ringing calls (Priority 1) come last and end up at the front,
        /// ringing. For active A and ringing R, A hooks the device off, then R is inserted at index
        /// 0 and rings.
        /// </summary>
        public void RestoreState(params SoftphoneCallState[] callStates)
        {
            var heldCalls = callStates.Where(c => c.Held == true).ToList();
            RestoreHeldCalls(heldCalls);

            //Restore rest is desc by priority
            var remainingCalls = callStates.Where(c => c.Held == false).OrderByDescending(c => c.Priority);
            foreach (var call in remainingCalls)
            {
                UpdateState(call);
            }
        }

        public void RestoreState(List<SoftphoneCallState> callStates)
        {
            RestoreState(callStates.ToArray());
        }

        /// <summary>
        /// A state equal to the stored one is dropped before any logging or device command, so a
        /// repeated event sends nothing. Otherwise the stored entry (null for an unknown UID) and
        /// the new state go to the transition handler, which stores the newState object itself in
        /// the list.
        /// </summary>
        public void UpdateState(SoftphoneCallState callState)
        {
            lock (SyncLock)
            {
                var prevState = ActiveCalls.Find(c => c.UID == callState.UID);
                if (prevState != null && prevState.Equals(callState))
                {
                    logger.Trace("Call state ignored as it has not changed: " + callState.UID);
                    return;
                }
                logger.Trace("Call state: " + Environment.NewLine + JsonHelper.ToJson(callState));

                HandleMultiCallEventAndUpdateDeviceState(prevState, callState);
            }
        }

        /// <summary>
        /// Returns the earliest call in list order that is InCall and not Held, or null when there
        /// is none.
        /// </summary>
        public SoftphoneCallState? GetFirstActive()
        {
            // skip ringing and held
            return ActiveCalls.Find(c => c.InCall && !c.Held);
        }

        /// <summary>
        /// Returns the earliest call in list order that is both InCall and Held, or null.
        /// </summary>
        public SoftphoneCallState? GetFirstHeld()
        {
            // include only held, skip ringing?
            return ActiveCalls.Find(c => c.InCall && c.Held);
        }

        /// <summary>
        /// Returns the earliest ringing call in list order, or null.
        /// </summary>
        public SoftphoneCallState? GetFirstRinging()
        {
            // include only ringing, skip active/held?
            return ActiveCalls.Find(c => c.Ringing);
        }

        /// <summary>
        /// Needs both a connected unheld call and a held call, since both are dereferenced. The
        /// device is hooked on, unmuted, hooked off again and given the activated call's mute
        /// setting. The two entries' Held flags are then flipped in place and the list is
        /// reordered, so [A active, B held, C held] becomes [B, C, A].
        /// </summary>
        public void SwapCalls(out SoftphoneCallState heldCall, out SoftphoneCallState activatedCall)
        {
            heldCall = GetFirstActive();
            activatedCall = GetFirstHeld();

            deviceDataProvider.HookOn(DeviceId, 0);
            logger.Trace("PC->Target: HookOn " + heldCall.UID);
            deviceDataProvider.MuteOff(DeviceId, 0);
            logger.Trace("PC->Target: MuteOff " + heldCall.UID);
            deviceDataProvider.HookOff(DeviceId, 0);
            logger.Trace("PC->Target: HookOff " + activatedCall.UID);
            if (activatedCall.Muted)
            {
                deviceDataProvider.MuteOn(DeviceId, 0);
                logger.Trace("PC->Target: MuteOn " + activatedCall.UID);
            }
            else
            {
                deviceDataProvider.MuteOff(DeviceId, 0);
                logger.Trace("PC->Target: MuteOff " + activatedCall.UID);
            }
            this.Muted = activatedCall.Muted;

            heldCall.Held = true;
            activatedCall.Held = false;

            ActiveCalls.Remove(activatedCall);
            ActiveCalls.Remove(heldCall);
            ActiveCalls.Insert(0, activatedCall);
            ActiveCalls.Add(heldCall);
        }

        /// <summary>
        /// The ended call is the lowest-Priority non-ringing one (active before held), and the
        /// accepted call is the first ringing one. The accepted entry keeps its list position and
        /// is switched to InCall in place. Device mute is cleared regardless of that call's Muted
        /// flag.
        /// </summary>
        public void EndAndAccept(out SoftphoneCallState endedCall, out SoftphoneCallState acceptedCall)
        {
            endedCall = GetFirstByPriority(true);
            acceptedCall = GetFirstRinging();

            ActiveCalls.Remove(endedCall);

            deviceDataProvider.RingOff(DeviceId, 0);
            logger.Trace("PC->Target: RingOff " + endedCall.UID);
            deviceDataProvider.RingOn(DeviceId, 0);
            logger.Trace("PC->Target: RingOn " + acceptedCall.UID);
            deviceDataProvider.RingOff(DeviceId, 0);
            logger.Trace("PC->Target: RingOff " + acceptedCall.UID);

            Muted = false;
            deviceDataProvider.MuteOff(DeviceId, 0);
            logger.Trace("PC->Target: MuteOff " + acceptedCall.UID);

            acceptedCall.InCall = true;
            acceptedCall.Ringing = false;
            this.Ringing = false;
            this.InCall = true;
        }

        /// <summary>
        /// Drops the first ringing call and silences the device. Ringing resumes only if another
        /// ringing call is left and no call is connected and unheld. For example, rejecting R1 from
        /// [R1, R2] rings again for R2, while [R1, A active, R2] stays silent.
        /// </summary>
        public void RejectCall(out SoftphoneCallState rejectedCall)
        {
            rejectedCall = GetFirstRinging();

            deviceDataProvider.RingOff(DeviceId, 0);
            logger.Trace("PC->Target: RingOff " + rejectedCall.UID);

            this.Ringing = false;
            ActiveCalls.Remove(rejectedCall);

            var call = GetFirstRinging();
            if (call != null && GetFirstActive() == null)
            {
                deviceDataProvider.RingOn(this.DeviceId, 0);
                logger.Trace("PC->Target: RingOn " + call.UID);
                this.Ringing = true;
            }
        }

        /// <summary>
        /// The device is unheld first and held again if another held call remains, so Held ends
        /// true exactly when a held call is still listed.
        /// </summary>
        public void EndHeldCall(SoftphoneCallState heldCall)
        {
            this.Held = false;

            deviceDataProvider.Unhold(DeviceId, 0);
            logger.Trace("PC->Target: Unhold " + heldCall.UID);

            ActiveCalls.Remove(heldCall);

            var heldCallLeft = GetFirstHeld();
            if (heldCallLeft != null)
            {
                this.Held = true;

                deviceDataProvider.Hold(DeviceId, 0);
                logger.Trace("PC->Target: Hold " + heldCallLeft.UID);
            }
        }

        /// <summary>
        /// Sorts ascending by Priority (1 ringing, 2 connected, 3 held, 4 other); LINQ's OrderBy is
        /// stable, so ties keep list order. With forAction set, ringing calls are skipped, so [R, H
        /// held, A active] yields A. Returns null when nothing qualifies.
        /// </summary>
        public SoftphoneCallState GetFirstByPriority(bool forAction = false)
        {
            return ActiveCalls.OrderBy(c => c.Priority).Where(c => !forAction || (forAction && !c.Ringing)).FirstOrDefault();
        }

        /// <summary>
        /// Branch order matters: a ringing new state wins over all others, and a mute change is
        /// only handled when no call transition matched. A known call that still rings only takes
        /// the new state in its place.
        /// </summary>
        private void HandleMultiCallEventAndUpdateDeviceState(SoftphoneCallState prevState, SoftphoneCallState newState)
        {
            if (newState.Ringing && prevState != null && prevState.Ringing)
            {
                ActiveCalls[ActiveCalls.IndexOf(prevState)] = newState;
            }
            else if (newState.Ringing)
            {
                // Reached for an unknown UID or for a known call that was not ringing before;
                // either way the new state is inserted at the front and the device rings.
                HandleNewIncomingCall(newState);
            }
            else if (prevState == null && newState.InCall == true && newState.Held == false)
            {
                // A UID seen for the first time already connected and unheld.
                HandleNewActiveCall(newState);
            }
            else if (prevState != null && prevState.Ringing && newState.InCall == true && newState.Held == false)
            {
                // A stored ringing call that is now connected and unheld, i.e. answered.
                HandleIncomingToActiveCall(prevState, newState);
            }
            else if (prevState != null && prevState.InCall && prevState.Held && newState.InCall && newState.Held == false)
            {
                // A stored held call that is now unheld.
                HandleHeldToActiveCall(prevState, newState);
            }
            else if (prevState != null && prevState.InCall && prevState.Held == false && newState.InCall == true && newState.Held)
            {
                // A stored connected call that is now held.
                HandleActiveToHeldCall(prevState, newState);
            }
            else if (prevState != null && prevState.Ringing && newState.Ended)
            {
                // The three ended branches are split by what the stored call was: ringing,
                // connected or held.
                HandleIncomingCallEnded(prevState);
            }
            else if (prevState != null && prevState.InCall && !prevState.Held && newState.Ended)
            {
                HandleActiveCallEnded(prevState);
            }
            else if (prevState != null && prevState.InCall && prevState.Held && newState.Ended)
            {
                HandleHeldCallEnded(prevState);
            }
            else if (prevState != null && prevState.InCall && prevState.Outgoing && newState.InCall && !newState.Outgoing)
            {
                //IC->O transition
                HandleOutgoingCallAnsweredByPeer(prevState, newState);
            }
            else if (prevState != null && prevState.Muted != newState.Muted)
            {
                HandleMuteStateChanged(prevState, newState);
            }
            else
            {
                // This includes a new UID that arrives held or not yet in a call; the list and the
                // device stay unchanged.
                logger.Trace("Call state ignored: " + newState.UID);
            }
        }

        private void HandleNewIncomingCall(SoftphoneCallState newState)
        {
            // Index 0 even when a call is connected, so IsRingingSuppressed reports false for this
            // call until a connected call is moved ahead of it.
            ActiveCalls.Insert(0, newState);

            //Always ring on new incoming call
            deviceDataProvider.RingOn(DeviceId, 0);
            logger.Trace("PC->Target: RingOn " + newState.UID);
            Ringing = true;
        }

        /// <summary>
        /// Handles three cases, chosen by the call that was connected before. An outgoing one is
        /// dropped from the list with no hook command. An ordinary one is moved into the held group
        /// and the device is put on hold. With none, the device is hooked off. Any ringing is
        /// silenced in each case, and the new call ends at index 0 with device Held cleared.
        /// </summary>
        private void HandleNewActiveCall(SoftphoneCallState newState)
        {
            var activeCallBefore = GetFirstActive();
            if (activeCallBefore != null)
            {
                if (activeCallBefore.Outgoing)
                {
                    //As we wont get any state change for this call, drop it
                    ActiveCalls.Remove(activeCallBefore);
                    if (Ringing)
                    {
                        deviceDataProvider.RingOff(DeviceId, 0);
                        logger.Trace("PC->Target: RingOff " + GetFirstRinging().UID);
                        Ringing = false;
                    }
                }
                else
                {
                    // Captured before the insert below, so when the insert lands after it
                    // RemoveAt(index) still hits the old entry. For [R, A, H held]: index is 1,
                    // inserting at 2 gives [R, A, A, H], and RemoveAt(1) gives [R, A, H].
                    var index = ActiveCalls.IndexOf(activeCallBefore);

                    var firstheld = GetFirstHeld();
                    if (firstheld != null)
                    {
                        var firstheldindex = ActiveCalls.IndexOf(firstheld);
                        ActiveCalls.Insert(firstheldindex, activeCallBefore);//just after first held call
                    }
                    else
                        ActiveCalls.Add(activeCallBefore);//as the last call in list
                    // Flagged as held only after GetFirstHeld ran, so that lookup found the
                    // existing held group and not this call.
                    activeCallBefore.Held = true;

                    deviceDataProvider.Hold(DeviceId, 0);
                    logger.Trace("PC->Target: Hold " + activeCallBefore.UID);
                    deviceDataProvider.MuteOff(DeviceId, 0);
                    logger.Trace("PC->Target: MuteOff " + activeCallBefore.UID);

                    if (Ringing)
                    {
                        deviceDataProvider.RingOff(DeviceId, 0);
                        logger.Trace("PC->Target: RingOff " + GetFirstRinging().UID);
                        Ringing = false;
                    }

                    ActiveCalls.RemoveAt(index);//remove active call from its old position
                    EnsureMuteState(newState);
                }
            }
            else
            {
                if (Ringing)
                {
                    deviceDataProvider.RingOff(DeviceId, 0);
                    logger.Trace("PC->Target: RingOff " + GetFirstRinging().UID);
                    Ringing = false;
                }

                // Forced, so HookOff and the call's mute state are sent even if InCall was already
                // true.
                EnsureInACallState(newState, true);
            }

            ActiveCalls.Insert(0, newState);
            this.Held = false;
        }

        /// <summary>
        /// Uses the same three-way handling as HandleNewActiveCall, except that the answered call's
        /// stored ringing entry is replaced by newState at the front.
        /// </summary>
        private void HandleIncomingToActiveCall(SoftphoneCallState prevState, SoftphoneCallState newState)
        {
            var activeCallBefore = GetFirstActive();
            if (activeCallBefore != null)
            {
                if (activeCallBefore.Outgoing)
                {
                    //As we wont get any state change for this call, drop it
                    ActiveCalls.Remove(activeCallBefore);
                    if (Ringing)
                    {
                        deviceDataProvider.RingOff(DeviceId, 0);
                        // prevState is still listed and still Ringing here, so IsRingingSuppressed
                        // does not throw; it only chooses which UID the trace names.
                        logger.Trace("PC->Target: RingOff " + (IsRingingSuppressed(prevState) ? GetFirstRinging().UID : prevState.UID));
                        Ringing = false;
                    }
                }
                else
                {
                    var index = ActiveCalls.IndexOf(activeCallBefore);
                    var firstheld = GetFirstHeld();
                    if (firstheld != null)
                    {
                        var firstheldindex = ActiveCalls.IndexOf(firstheld);
                        ActiveCalls.Insert(firstheldindex, activeCallBefore);//just after first held call
                    }
                    else
                        ActiveCalls.Add(activeCallBefore);//as the last call in list
                    activeCallBefore.Held = true;

                    deviceDataProvider.Hold(DeviceId, 0);
                    logger.Trace("PC->Target: Hold " + activeCallBefore.UID);
                    deviceDataProvider.MuteOff(DeviceId, 0);
                    logger.Trace("PC->Target: MuteOff " + activeCallBefore.UID);

                    if (Ringing)
                    {
                        deviceDataProvider.RingOff(DeviceId, 0);
                        logger.Trace("PC->Target: RingOff " + (IsRingingSuppressed(prevState) ? GetFirstRinging().UID : prevState.UID));
                        Ringing = false;
                    }

                    ActiveCalls.RemoveAt(index);//remove active call from its old position
                    EnsureMuteState(newState);
                }
            }
            else
            {
                if (Ringing)
                {
                    deviceDataProvider.RingOff(DeviceId, 0);
                    logger.Trace("PC->Target: RingOff " + (IsRingingSuppressed(prevState) ? GetFirstRinging().UID : prevState.UID));
                    Ringing = false;
                }

                EnsureInACallState(newState, true);
            }

            // Remove matches the stored ringing entry by Equals, not newState.
            ActiveCalls.Remove(prevState);
            ActiveCalls.Insert(0, newState);
            this.Held = false;
        }

        /// <summary>
        /// Swaps in newState at the old position without any device command. Remove then takes
        /// prevState, now at index + 1, because the two states differ in Outgoing and so are not
        /// equal.
        /// </summary>
        private void HandleOutgoingCallAnsweredByPeer(SoftphoneCallState prevState, SoftphoneCallState newState)
        {
            var index = ActiveCalls.IndexOf(prevState);
            ActiveCalls.Insert(index, newState);
            ActiveCalls.Remove(prevState);
        }

        /// <summary>
        /// A displaced connected call is put on hold (or dropped if outgoing), ringing is silenced,
        /// and the device is hooked off for the resumed call with its mute forced. Unhold is sent
        /// only when no other held call remains. For [H] alone the count is 1 and Unhold goes out.
        /// For [A active, H held], A is marked held first, the count is 2, and the device stays on
        /// hold.
        /// </summary>
        private void HandleHeldToActiveCall(SoftphoneCallState prevState, SoftphoneCallState newState)
        {
            var activeCallBefore = GetFirstActive();
            if (activeCallBefore != null)
            {
                if (activeCallBefore.Outgoing)
                {
                    ActiveCalls.Remove(activeCallBefore);

                    deviceDataProvider.HookOn(DeviceId, 0);
                    logger.Trace("PC->Target: HookOn " + activeCallBefore.UID);
                    deviceDataProvider.MuteOff(DeviceId, 0);
                    logger.Trace("PC->Target: MuteOff " + activeCallBefore.UID);
                }
                else
                {
                    var index = ActiveCalls.IndexOf(activeCallBefore);

                    var firstheld = GetFirstHeld();
                    if (firstheld != null)
                    {
                        var firstheldindex = ActiveCalls.IndexOf(firstheld);
                        ActiveCalls.Insert(firstheldindex, activeCallBefore);//just after first held call
                    }
                    else
                        ActiveCalls.Add(activeCallBefore);//as the last call in list

                    deviceDataProvider.HookOn(DeviceId, 0);
                    logger.Trace("PC->Target: HookOn " + activeCallBefore.UID);
                    deviceDataProvider.MuteOff(DeviceId, 0);
                    logger.Trace("PC->Target: MuteOff " + activeCallBefore.UID);
                    deviceDataProvider.Hold(DeviceId, 0);
                    logger.Trace("PC->Target: Hold " + activeCallBefore.UID);
                    activeCallBefore.Held = true;

                    ActiveCalls.RemoveAt(index);//remove active call from its old position
                }
            }

            if (Ringing)
            {
                deviceDataProvider.RingOff(DeviceId, 0);
                logger.Trace("PC->Target: RingOff " + GetFirstRinging().UID);
                Ringing = false;
            }

            if (ActiveCalls.FindAll(c => c.InCall && c.Held).Count <= 1)//unholding the last held call
            {
                deviceDataProvider.Unhold(DeviceId, 0);
                logger.Trace("PC->Target: Unhold " + newState.UID);
            }
            deviceDataProvider.HookOff(DeviceId, 0);
            logger.Trace("PC->Target: HookOff " + newState.UID);

            Held = false;
            EnsureMuteState(newState, true);
            ActiveCalls.Remove(prevState);
            ActiveCalls.Insert(0, newState);
        }

        /// <summary>
        /// Moves the call into the held group, and puts the device on hook, unmuted and on hold. It
        /// then starts ringing for a waiting call if the device is not already ringing. InCall
        /// stays true.
        /// </summary>
        private void HandleActiveToHeldCall(SoftphoneCallState prevState, SoftphoneCallState newState)
        {
            ActiveCalls.Remove(prevState);

            var firstheld = GetFirstHeld();
            if (firstheld != null)
            {
                var firstheldindex = ActiveCalls.IndexOf(firstheld);
                ActiveCalls.Insert(firstheldindex, newState);//just after first held call
            }
            else
                ActiveCalls.Add(newState);//as the last call in list

            Held = true;
            Muted = false;

            deviceDataProvider.HookOn(DeviceId, 0);
            logger.Trace("PC->Target: HookOn " + newState.UID);
            deviceDataProvider.MuteOff(DeviceId, 0);
            logger.Trace("PC->Target: MuteOff " + newState.UID);
            deviceDataProvider.Hold(DeviceId, 0);
            logger.Trace("PC->Target: Hold " + newState.UID);

            var firstRinging = GetFirstRinging();
            if (firstRinging != null && !Ringing)
            {
                deviceDataProvider.RingOn(this.DeviceId, 0);
                logger.Trace("PC->Target: RingOn " + firstRinging.UID);
                this.Ringing = true;
            }
        }

        /// <summary>
        /// With a connected call present, ringing stops only if the ended call was first in the
        /// list, and the connected call then takes index 0 so later lookups see it first. Without
        /// one, ringing stops only when no ringing call is left: ending R1 of [R1, R2] keeps the
        /// device ringing for R2.
        /// </summary>
        private void HandleIncomingCallEnded(SoftphoneCallState prevState)
        {
            var activeCall = GetFirstActive();
            if (activeCall != null)//someones calling me anyway
            {
                //Its first ringing call? (if yes reposition call in the Ringing group)
                if (ActiveCalls.IndexOf(prevState) == 0)
                {
                    deviceDataProvider.RingOff(DeviceId, 0);
                    logger.Trace("PC->Target: RingOff " + prevState.UID);
                    Ringing = false;

                    ActiveCalls.Remove(activeCall);// Position this active call (with changed location)
                    ActiveCalls.Insert(0, activeCall);// as first in the list
                }
                //Just remove, position not affected
                ActiveCalls.Remove(prevState);
                return;
            }

            ActiveCalls.Remove(prevState);

            // There are no incoming calls ringing anymore?
            if (GetFirstRinging() == null)
            {
                deviceDataProvider.RingOff(DeviceId, 0);
                logger.Trace("PC->Target: RingOff " + prevState.UID);
                Ringing = false;
            }
        }

        /// <summary>
        /// The device goes on hook and unmuted, and a waiting ringing call then rings.
        /// </summary>
        private void HandleActiveCallEnded(SoftphoneCallState prevState)
        {
            ActiveCalls.Remove(prevState);

            deviceDataProvider.HookOn(DeviceId, 0);
            logger.Trace("PC->Target: HookOn " + prevState.UID);
            deviceDataProvider.MuteOff(DeviceId, 0);
            logger.Trace("PC->Target: MuteOff " + prevState.UID);
            InCall = Held = (GetFirstHeld() != null);// In a call if and only if (held) call is (still) available

            var firstRinging = GetFirstRinging();
            if (firstRinging != null)
            {
                deviceDataProvider.RingOn(DeviceId, 0);
                logger.Trace("PC->Target: RingOn " + firstRinging.UID);
                this.Ringing = true;
            }
        }

        /// <summary>
        /// Unhold is sent only when the last held call ends. For example, ending H in [A active, H
        /// held] sends Unhold and leaves InCall true and Held false.
        /// </summary>
        private void HandleHeldCallEnded(SoftphoneCallState prevState)
        {

            ActiveCalls.Remove(prevState);

            var firstActive = GetFirstActive();
            var firstHeld = GetFirstHeld();

            if (firstHeld == null)
            {
                deviceDataProvider.Unhold(DeviceId, 0);
                logger.Trace("PC->Target: Unhold " + prevState.UID);
            }

            InCall = (firstActive != null || firstHeld != null);// In a call if and only if there are (active or held) calls available
            Held = firstActive == null && firstHeld != null;// Held if and only if it was last active call displaced by other held call
        }

        /// <summary>
        /// Replaces the entry in place (Remove finds prevState at index + 1 because Muted differs),
        /// then sends mute only if the device flag disagrees.
        /// </summary>
        private void HandleMuteStateChanged(SoftphoneCallState prevState, SoftphoneCallState newState)
        {
            var index = ActiveCalls.IndexOf(prevState);
            ActiveCalls.Insert(index, newState);
            ActiveCalls.Remove(prevState);

            EnsureMuteState(newState);
        }

        /// <summary>
        /// Returns true when a connected unheld call sits earlier in the list than the given
        /// ringing call; used here only to choose the UID in RingOff traces. Throws
        /// ArgumentException for a non-ringing call.
        /// </summary>
        private bool IsRingingSuppressed(SoftphoneCallState callState)
        {
            if (!callState.Ringing)
                throw new ArgumentException("Call was not ringing!");

            var activeCall = GetFirstActive();
            if (activeCall == null)
                return false;

            return ActiveCalls.IndexOf(activeCall) < ActiveCalls.IndexOf(callState);
        }

        /// <summary>
        /// Each call is inserted at index 0, which reverses the input order ([H1, H2] becomes [H2,
        /// H1]). One HookOn, MuteOff, Hold sequence covers them all, and the traces name the last
        /// input call. Empty input sends nothing.
        /// </summary>
        private void RestoreHeldCalls(List<SoftphoneCallState> callStates)
        {
            if (callStates.Count > 0)
            {
                foreach (var callState in callStates)
                {
                    ActiveCalls.Insert(0, callState);
                }

                deviceDataProvider.HookOn(DeviceId, 0);
                logger.Trace("PC->Target: HookOn " + ActiveCalls.First().UID);
                deviceDataProvider.MuteOff(DeviceId, 0);
                logger.Trace("PC->Target: MuteOff " + ActiveCalls.First().UID);
                deviceDataProvider.Hold(DeviceId, 0);
                logger.Trace("PC->Target: Hold " + ActiveCalls.First().UID);
                InCall = Held = true;
            }
        }

        // Update device mute state when call is muted or unmuted
        private void EnsureMuteState(SoftphoneCallState callState, bool force = false)
        {
            if (callState.Muted && (!Muted || force))
            {
                Muted = true;
                deviceDataProvider.MuteOn(DeviceId, 0);
                logger.Trace("PC->Target: MuteOn " + callState.UID);
            }
            else if (!callState.Muted && (Muted || force))
            {
                Muted = false;
                deviceDataProvider.MuteOff(DeviceId, 0);
                logger.Trace("PC->Target: MuteOff " + callState.UID);
            }
        }

        // Transition to InCall if not in a call already
        private void EnsureInACallState(SoftphoneCallState callState, bool force = false)
        {
            if (!InCall || force)
            {
                InCall = true;
                deviceDataProvider.HookOff(DeviceId, 0);
                logger.Trace("PC->Target: HookOff " + callState.UID);
                EnsureMuteState(callState, true);
            }
        }

        /// <summary>
        /// Clears every call and each device flag, pairing each flag with its device command in the
        /// order ring, mute, hold, hook.
        /// </summary>
        public void ResetStateToDefault()
        {
            this.ActiveCalls.Clear();

            this.Ringing = false;
            deviceDataProvider.RingOff(this.DeviceId, 0);
            logger.Trace("PC->Target: RingOff");

            this.Muted = false;
            deviceDataProvider.MuteOff(this.DeviceId, 0);
            logger.Trace("PC->Target: MuteOff");

            this.Held = false;
            deviceDataProvider.Unhold(this.DeviceId, 0);
            logger.Trace("PC->Target: Unhold");

            this.InCall = false;
            deviceDataProvider.HookOn(this.DeviceId, 0);
            logger.Trace("PC->Target: HookOn");
        }
    }
}
