/*
 * Owns the registered softphones and links them to headset devices in both directions. Headset
 * button events from the device data provider are decoded against the device's multi-call state.
 * They are then forwarded as softphone events to each softphone whose active device matches.
 * Call-state changes raised by softphones are written into the per-device state held in
 * DeviceStatesList and announced through OnSoftphoneEvent. Enable and Disable by display name
 * persist the disabled softphone names in application settings, and Register reads them at
 * startup.
 */
using DeviceDataProvider;
using NLog;
using SetupTool.CallControl;
using SetupTool.Helpers;
using SetupTool.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SetupTool.Softphones
{
    public class SoftphonesList : List<SoftphoneBase>
    {
        private static readonly Logger callControlLogger = LogManager.GetLogger("callControl");
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        readonly DeviceStatesList deviceStatesList;
        readonly IDeviceDataProvider deviceDataProvider;

        public event Action<SoftphoneBase> OnSoftphoneEvent;
        public event Action OnSoftphoneStateChanged;      //raised when softphone gets connected/disconnected

        public SoftphonesList(IDeviceDataProvider deviceDataProvider, DeviceStatesList deviceStatesList)
        {
            this.deviceStatesList = deviceStatesList;
            this.deviceDataProvider = deviceDataProvider;

            // Device events are handled from construction on, even before any softphone is
            // registered; until then SendEventToRelatedSoftphones finds no softphone to address.
            this.deviceDataProvider.OnCallControlMessage += DeviceDataProvider_OnCallControlMessage;
        }

        private void DeviceDataProvider_OnCallControlMessage(object sender, CallControlMessageArgs args)
        {
            try
            {
                // These acknowledge commands sent to the device and carry no user action, so they
                // are dropped before any state lookup.
                if (args.hsEvent == HeadsetEventType.CommandAccepted || args.hsEvent == HeadsetEventType.CommandRejected)
                    return;

                // Get creates an empty state for a device not seen before rather than returning
                // null.
                DeviceMultiCallState deviceCallState = deviceStatesList.Get(args.deviceId);

                if (deviceCallState != null)
                {
                    SoftphoneEventType? decodedEvent = null;

                    logger.Trace("Event from device: DeviceId {0}, args: {1}", args.deviceId, JsonHelper.ToJson(args));

                    // This pick only checks that the device has any call; with none, every button
                    // press is ignored. Most branches below replace it with the forAction:true
                    // pick.
                    SoftphoneCallState callState = deviceCallState.GetFirstByPriority(forAction:false);
                    if (callState == null)
                        return;

                    callControlLogger.Trace("");
                    callControlLogger.Trace("----- Action from Target -----");
                    callControlLogger.Trace("Target->PC: " + args.hsEvent.ToString());

                    switch (args.hsEvent)
                    {
                        case HeadsetEventType.HookOff:
                            decodedEvent = SoftphoneEventType.HookOff;
                            break;
                        case HeadsetEventType.Reject:
                            // RejectCall hands back the call it rejected, and that call becomes
                            // the target of the Reject event.
                            deviceCallState.RejectCall(out callState);
                            decodedEvent = SoftphoneEventType.Reject;
                            break;
                        case HeadsetEventType.HookOn:
                            callState = deviceCallState.GetFirstByPriority(forAction:true);
                            // A held call ended from the headset is also ended in the device state
                            // before the softphone is told.
                            if (callState.Held)
                                deviceCallState.EndHeldCall(callState);
                            decodedEvent = SoftphoneEventType.HookOn;
                            break;
                        case HeadsetEventType.MuteOn:
                            callState = deviceCallState.GetFirstByPriority(forAction: true);
                            decodedEvent = SoftphoneEventType.MuteOn;
                            break;
                        case HeadsetEventType.MuteOff:
                            callState = deviceCallState.GetFirstByPriority(forAction: true);
                            decodedEvent = SoftphoneEventType.MuteOff;
                            break;
                        case HeadsetEventType.Hold:
                            callState = deviceCallState.GetFirstByPriority(forAction: true);
                            if ( ! callState.Outgoing)  //for outgoing call no hold event is sent
                                decodedEvent = SoftphoneEventType.Hold;
                            break;
                        case HeadsetEventType.Unhold:
                            callState = deviceCallState.GetFirstByPriority(forAction: true);
                            decodedEvent = SoftphoneEventType.Unhold;
                            break;
                        case HeadsetEventType.Ignore:
                            decodedEvent = SoftphoneEventType.Ignore;
                            break;
                        case HeadsetEventType.CallSwap:
                            // A swap yields two events: Hold for the call going on hold is sent
                            // here, and Unhold for the other call is sent by the common send at
                            // the end.
                            deviceCallState.SwapCalls(out SoftphoneCallState heldCall, out SoftphoneCallState unholdingCall);

                            if (heldCall != null)
                                SendEventToRelatedSoftphones(SoftphoneEventType.Hold, args.deviceId, heldCall.UID);

                            callState = unholdingCall;

                            decodedEvent = SoftphoneEventType.Unhold;
                            break;
                        case HeadsetEventType.EndAndAccept:
                            // HookOn goes to the ending call here, and HookOff goes to the
                            // accepted call below.
                            deviceCallState.EndAndAccept(out SoftphoneCallState endingCall, out SoftphoneCallState acceptedCall);

                            SendEventToRelatedSoftphones(SoftphoneEventType.HookOn, args.deviceId, endingCall.UID);

                            callState = acceptedCall;

                            decodedEvent = SoftphoneEventType.HookOff;
                            break;
                        case HeadsetEventType.HoldAndAccept:
                            // HookOff targets the first ringing call instead of the priority call;
                            // no Hold is sent from here.
                            callState = deviceCallState.GetFirstRinging();
                            decodedEvent = SoftphoneEventType.HookOff;
                            break;
                        default:
                            logger.Warn("Unhandled event from device: deviceId {0}, args: {1}", args.deviceId, JsonHelper.ToJson(args));
                            break;
                    }

                    // Unhandled events and a Hold on an outgoing call leave decodedEvent null, and
                    // a branch that finds no call leaves callState null; in both cases nothing is
                    // sent.
                    if (decodedEvent != null && callState != null)
                        SendEventToRelatedSoftphones(decodedEvent.Value, args.deviceId, callState.UID);
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private void SendEventToRelatedSoftphones(SoftphoneEventType eventType, DeviceID deviceId, string uid)
        {
            // A call without an id can't be addressed, so nothing is sent.
            if (string.IsNullOrEmpty(uid))
                return;

            ForEach(sf =>
            {
                // Several softphones can share one active device, and each of them gets the event.
                if (sf.ActiveDeviceId == deviceId)
                    sf.SendEventToSoftphone(eventType, uid);
            });
        }

        public void Register(SoftphoneBase softphone)
        {
            // Handlers are attached before Enable, so events from the worker's first poll reach
            // this list.
            Add(softphone);
            softphone.OnSoftphoneCallStateChanged += Softphone_OnSoftphoneCallStateChanged;
            softphone.OnBeforeTransferCallStates += Softphone_OnBeforeTransferCallStates;
            softphone.OnConnected += Softphone_OnConnected;
            softphone.OnDisconnected += Softphone_OnDisconnected;

            // Enabled at startup unless the name is in the persisted disabled list. A failing
            // Enable is logged, and the softphone stays registered.
            if (Settings.Default.DisabledSoftphones == null || !Settings.Default.DisabledSoftphones.Contains(softphone.Name))
            {
                try
                {
                    softphone.Enable();
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Softphone: {0} could not be enabled, during startup.", softphone.Name);
                }
            }
        }

        public void Disable(string name)
        {
            // Lookup uses DisplayName, while the persisted list stores Name; the two differ only
            // where a softphone overrides DisplayName.
            var softphone = Find(sf => sf.DisplayName == name);
            if (softphone == null)
                throw new Exception("Unsupported softphone name: " + name);

            softphone.Disable();

            if (Settings.Default.DisabledSoftphones == null)
                Settings.Default.DisabledSoftphones = new System.Collections.Specialized.StringCollection();

            // Saved only when the name is new, so a repeated Disable doesn't rewrite the settings.
            if (!Settings.Default.DisabledSoftphones.Contains(softphone.Name))
            {
                Settings.Default.DisabledSoftphones.Add(softphone.Name);
                // Set again: Mono serializes a setting anew only when it is set, not when its collection changes.
                Settings.Default.DisabledSoftphones = Settings.Default.DisabledSoftphones;
                Settings.Default.Save();
            }
        }

        public void Enable(string name)
        {
            var softphone = Find(sf => sf.DisplayName == name);
            if (softphone == null)
                throw new Exception("Unsupported softphone name: " + name);

            // Enabled first, then the name leaves the persisted list; if the softphone is already
            // enabled, Enable only logs a warning and the list is still cleaned.
            softphone.Enable();

            if (Settings.Default.DisabledSoftphones !=null && Settings.Default.DisabledSoftphones.Contains(softphone.Name))
            {
                Settings.Default.DisabledSoftphones.Remove(softphone.Name);
                Settings.Default.DisabledSoftphones = Settings.Default.DisabledSoftphones;
                Settings.Default.Save();
            }
        }

        private void Softphone_OnConnected(SoftphoneBase softphone)
        {
            OnSoftphoneStateChanged?.Invoke();
        }

        private void Softphone_OnDisconnected(SoftphoneBase softphone)
        {
            OnSoftphoneStateChanged?.Invoke();

            // The calls owned by the disconnected softphone are dropped from its active device.
            // The device then gets its highest-priority remaining call, or null if none is left,
            // which resets it to default.
            if (softphone.ActiveDeviceId.HasValue)
            {
                var deviceCallState = deviceStatesList.Get(softphone.ActiveDeviceId);
                deviceCallState.ActiveCalls.RemoveAll(call => call.Softphone == softphone);

                var state = deviceCallState.GetFirstByPriority(forAction:false);

                Softphone_OnSoftphoneCallStateChanged(softphone, softphone.ActiveDeviceId, state);
            }
        }

        public void UnsetIfDeviceIsActive(DeviceID deviceId)
        {
            // The stored call state is discarded, so a later Get starts fresh, and every softphone
            // pointing at the device is detached from it.
            deviceStatesList.Remove(deviceId);
            ForEach(sf =>
            {
                if (sf.ActiveDeviceId == deviceId)
                    sf.ActiveDeviceId = new DeviceID();
            });
        }

        public void SyncActiveDevice(bool withDelay)
        {
            ForEach(sf => sf.SyncActiveDevice(withDelay));
        }

        public void DisableAll(bool shutDownMode = false)
        {
            ForEach(sf =>
            {
                // Skipping disabled softphones avoids their "already disabled" warnings.
                if (sf.Enabled)
                    sf.Disable(shutDownMode);
            });
        }

        private void Softphone_OnBeforeTransferCallStates(SoftphoneBase softphone, List<SoftphoneCallState> callStates, DeviceID transferToDeviceId)
        {
            //Mark transferred calls as ended on all other devices.
            //This prevents a device going to DND or busy state when softphone transferres call to another device.
            var devices = deviceDataProvider.GetDevicesLite();

            foreach (var device in devices)
            {
                if (device.deviceId == transferToDeviceId)  //do not update transferred Call states to device it was transfered to
                    continue;

                // Get creates state for devices not seen before, so every listed device except the
                // target records the calls as ended.
                var deviceCallState = deviceStatesList.Get(device.deviceId);

                foreach (var callState in callStates)
                {
                    // Each transferred call is stored as a new state object marked Ended.
                    var newState = new SoftphoneCallState(callState)
                    {
                        Ended = true,
                    };

                    deviceCallState.UpdateState(newState);
                }
            }
        }

        /// <summary>
        /// Also called directly by Softphone_OnDisconnected to push the state that remains after a
        /// disconnect.
        /// </summary>
        private void Softphone_OnSoftphoneCallStateChanged(SoftphoneBase softphone, DeviceID deviceId, SoftphoneCallState callState)
        {
            logger.Trace("Entered the function, deviceId: {0}", deviceId);

            try
            {
                var deviceCallState = deviceStatesList.Get(deviceId);

                if (deviceCallState != null)
                {
                    // A null state resets the device, a SoftphoneMultiCallState replaces its whole
                    // call list, and any other state updates a single call.
                    if (callState == null)  //means reset state to default
                        deviceCallState.ResetStateToDefault();
                    else if (callState is SoftphoneMultiCallState multiCallState)
                        deviceCallState.RestoreState(multiCallState.CallStates);
                    else
                        deviceCallState.UpdateState(callState);

                    // Raised after each successful update, naming the softphone that changed the
                    // state.
                    OnSoftphoneEvent?.Invoke(softphone);
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            logger.Trace("Leave function");
        }
    }
}
