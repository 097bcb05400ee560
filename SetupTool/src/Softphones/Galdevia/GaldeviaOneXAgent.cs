/*
 * Connects to the one-X Agent through a COM headset interface. Enable creates the COM object, and
 * each ConnectToSoftphone call is one poll, ending in a 5-second pause, that connects or
 * disconnects as the agent process appears or goes away. While connected, COM call events update
 * per-connection SoftphoneCallState objects kept in activeCallStates and push each change to the
 * base class for the active device. A 3-second timer rereads the agent's audio device from the
 * registry and, on a change, moves the calls that have not ended to the new device.
 * SendEventToSoftphone turns headset actions back into COM calls keyed by the connection id in the
 * UID.
 */
using NLog;
using SetupTool.CallControl;
using SetupTool.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using Timer = System.Timers.Timer;
using DeviceDataProvider;
using HeadSetInterfaceLib;
using Microsoft.Win32;

namespace SetupTool.Softphones.Galdevia
{
    public class GaldeviaOneXAgent
        : SoftphoneBase
    {
        private static readonly Logger callControlLogger = LogManager.GetLogger("callControl");
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Last mute state reported by the agent; EstablishedEvent copies it onto the call, so a
        /// call that connects after muting starts muted.
        /// </summary>
        private bool muteStatus = false;


        private Timer timer;

        /// <summary>
        /// Call states by agent connection id. An entry is created on the first event for that id
        /// and removed once the call has ended.
        /// </summary>
        private readonly Dictionary<short, SoftphoneCallState> activeCallStates = new Dictionary<short, SoftphoneCallState>();
        private readonly IDeviceDataProvider deviceDataProvider;
        /// <summary>
        /// Created in Enable and kept for the object's lifetime; while it is null,
        /// ConnectToSoftphone does not connect.
        /// </summary>
        private HeadSetInterfaceLib.GaldeviaHeadsetInterface oneXInterface;

        public GaldeviaOneXAgent(IDeviceDataProvider deviceDataProvider)
            : base()
        {
            this.deviceDataProvider = deviceDataProvider;
        }

        #region public

        public const string SoftphoneName = "Galdevia one-X Agent";

        public override string Name
        {
            get
            {
                return SoftphoneName;
            }
        }

        public const string SoftphoneDisplayName = "Galdevia one-X® Agent";

        public override string DisplayName
        {
            get
            {
                return SoftphoneDisplayName;
            }
        }

        public override USBInterfaceType USBInterfaceType
        {
            get
            {
                return USBInterfaceType.HSAPI;
            }
        }

        public override void SyncActiveDevice(bool withDelay)
        {
            // Polled every 3 seconds by the timer while connected.
            DeviceID deviceId = GetOneXDeviceId();

            if (ActiveDeviceId != deviceId)
            {
                ActiveDeviceId = deviceId;
                // A snapshot of the tracked calls is taken. BeforeTransferCallStates receives it
                // with the new device before the state is rebuilt from the calls that have not
                // ended.
                var activeCalls = new List<SoftphoneCallState>(activeCallStates.Values);

                BeforeTransferCallStates(activeCalls, ActiveDeviceId);
                var multiCallDeviceState = new SoftphoneMultiCallState();
                foreach (var call in activeCalls.Where(cs => !cs.Ended))
                    multiCallDeviceState.AddState(call);

                // Sent as one multi-call state, so the new device receives every open call at
                // once.
                UpdateMultiCallDeviceState(ActiveDeviceId, multiCallDeviceState);
            }
        }

        public override void Enable()
        {
            try
            {
                // The COM object is created only once, and later Enable calls reuse it. Any
                // failure, such as the class not being registered, is logged and rethrown as
                // SetupToolException, and base.Enable is then skipped.
                if (oneXInterface == null)
                    oneXInterface = (GaldeviaHeadsetInterface)(Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("DBF9752A-B1DA-40D4-9C8D-C7CC9D4196E1"))));
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Softphone: {0} could not be enabled.", Name);
                throw new SetupToolException("Softphone could not be enabled.", SetupToolErrorType.ERROR_SOFTPHONE_NOT_ENABLED);
            }

            base.Enable();
        }

        private bool CheckIfOneXAgentIsRun()
        {
            Process[] processList = Process.GetProcesses();
            // Case-insensitive substring match on process names, so any process whose name
            // contains OneXAgent counts as running.
            return processList.Any(p => p.ProcessName.ToLower().Contains("OneXAgent".ToLower()));
        }

        /// <summary>
        /// One poll: while the agent process runs, its events are subscribed, the headset is
        /// registered and the active device is monitored; when it goes away, that is undone.
        /// </summary>
        protected override void ConnectToSoftphone()
        {
            try
            {
                bool running = CheckIfOneXAgentIsRun();
                // The !Connected check stops repeated polls from subscribing the handlers again
                // while the agent keeps running.
                if (running && !Connected && oneXInterface != null)
                {
                    SubscribeEvents(true);
                    oneXInterface.Register();
                    StartMonitoringActiveDevice();
                    RaiseConnectedEvent();
                }
                else if (!running && Connected)
                {
                    // Once the agent process has gone, handlers are detached and the timer is
                    // stopped; unlike BeforeStayingConnectedStopped, Unregister is not called
                    // here.
                    SubscribeEvents(false);
                    StopMonitoringActiveDevice();
                    RaiseDisconnectedEvent();
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Softphone: {0} could not be connected.", Name);
            }
            finally
            {
                // Polls like MSTeams; skipped in shutdown so the worker can finish in time.
                if (!ShutDownMode)
                    System.Threading.Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Attach and detach must be paired. Each call with true adds one more handler per event,
        /// so subscribing twice would deliver every event twice.
        /// </summary>
        private void SubscribeEvents(bool subscribe)
        {
            if (subscribe)
            {
                oneXInterface.MuteStateEvent += GaldeviaHeadset_MuteStateEvent;
                oneXInterface.UnheldEvent += GaldeviaHeadset_UnheldEvent;
                oneXInterface.EstablishedEvent += GaldeviaHeadset_EstablishedEvent;
                oneXInterface.HeldEvent += GaldeviaHeadset_HeldEvent;
                oneXInterface.IncomingSessionEvent += GaldeviaHeadset_IncomingSessionEvent;
                oneXInterface.SessionCreatedEvent += GaldeviaHeadset_SessionCreatedEvent;
                oneXInterface.SessionEndedEvent += GaldeviaHeadset_SessionEndedEvent;
            }
            else
            {
                oneXInterface.MuteStateEvent -= GaldeviaHeadset_MuteStateEvent;
                oneXInterface.UnheldEvent -= GaldeviaHeadset_UnheldEvent;
                oneXInterface.EstablishedEvent -= GaldeviaHeadset_EstablishedEvent;
                oneXInterface.HeldEvent -= GaldeviaHeadset_HeldEvent;
                oneXInterface.IncomingSessionEvent -= GaldeviaHeadset_IncomingSessionEvent;
                oneXInterface.SessionCreatedEvent -= GaldeviaHeadset_SessionCreatedEvent;
                oneXInterface.SessionEndedEvent -= GaldeviaHeadset_SessionEndedEvent;
            }
        }

        protected override void BeforeStayingConnectedStopped()
        {
            // Unregister is sent only while connected.
            if (oneXInterface != null && Connected)
            {
                oneXInterface.Unregister();
            }

            if (Connected)
            {
                StopMonitoringActiveDevice();
                RaiseDisconnectedEvent();
            }
        }

        #endregion

        #region private

        private void StartMonitoringActiveDevice()
        {
            timer = new Timer();
            timer.Elapsed += ActiveDeviceTimer_Elapsed;
            timer.Interval = 3 * 1000;
            timer.Start();
        }

        private void ActiveDeviceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SyncActiveDevice(false);
        }

        private void StopMonitoringActiveDevice()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
        }

        public override void SendEventToSoftphone(SoftphoneEventType eventType, string uid)
        {
            if (!uid.Contains("GaldeviaOneX_"))
                return;

            // The text after the prefix must be a number in the short range. GaldeviaOneX_5 gives
            // 5, while a non-number or a value outside -32768..32767 makes short.Parse throw to
            // the caller.
            short callId = short.Parse(uid.Replace("GaldeviaOneX_", ""));

            callControlLogger.Info("PC->GaldeviaOneX: " + eventType.ToString() + " " + uid);
            switch (eventType)
            {
                case SoftphoneEventType.HookOff:
                    oneXInterface.AnswerCall(callId);
                    break;
                case SoftphoneEventType.HookOn:
                    oneXInterface.HangupCall(callId);
                    break;
                case SoftphoneEventType.MuteOn:
                    oneXInterface.MuteCall(1, 0);
                    break;
                case SoftphoneEventType.MuteOff:
                    oneXInterface.UnmuteCall(1, 0);
                    break;
                case SoftphoneEventType.Hold:
                    oneXInterface.HoldCall(callId);
                    break;
                case SoftphoneEventType.Unhold:
                    oneXInterface.UnholdCall(callId);
                    break;
                case SoftphoneEventType.Reject:
                case SoftphoneEventType.Ignore:
                    // Reject and Ignore both map to IgnoreCall.
                    oneXInterface.IgnoreCall(callId, 0);
                    break;
                default:
                    callControlLogger.Warn("Unhandled softphone event type: {0}, callId: {1}", eventType.ToString(), callId);
                    break;
            }
        }

        /// <summary>
        /// Applies one COM event to a call, logs it and pushes the result to the active device. For
        /// example, IncomingSession(3) creates GaldeviaOneX_3 with Ringing set. Established(3) then
        /// works on a copy with Ringing false and InCall true. SessionEnded(3) marks the call Ended
        /// and removes it from the table.
        /// </summary>
        private void UpdateCallState(short nConnectionId, Action<SoftphoneCallState> updateAction, string eventName)
        {
            if (!activeCallStates.TryGetValue(nConnectionId, out SoftphoneCallState callState))
            {
                callState = new SoftphoneCallState($"GaldeviaOneX_{nConnectionId}", this);
                activeCallStates[nConnectionId] = callState;
            }
            else
            {
                // We need to make a new object every time we send event to device manager.
                // If we send the same object - Equals method for this object always will return TRUE and device manager will never get updated info
                callState = new SoftphoneCallState(callState);
                activeCallStates[nConnectionId] = callState;
            }


            // The update runs on the state now stored in the table, so the change is kept for the
            // next event on that connection.
            updateAction.Invoke(callState);

            UpdateMultiCallDeviceState(ActiveDeviceId, callState);

            // Removal comes after the push, so the device still receives the final Ended state.
            if (callState.Ended)
            {
                activeCallStates.Remove(nConnectionId);
            }

            // Logged after the update, so the line shows the resulting state.
            callControlLogger.Info("");
            callControlLogger.Info("----- Action from Galdevia one-X -----");
            callControlLogger.Info("GaldeviaOneX->PC: " + eventName + ", event: " + callState.ToJson());
        }

        private void GaldeviaHeadset_UnheldEvent(short nConnectionId)
        {
            UpdateCallState(nConnectionId, delegate (SoftphoneCallState callState)
            {
                callState.InCall = true;
                callState.Held = false;
            }, "UnheldEvent");
        }

        private void GaldeviaHeadset_SessionEndedEvent(short nConnectionId)
        {
            UpdateCallState(nConnectionId, delegate (SoftphoneCallState callState)
            {
                callState.Ended = true;
                callState.Ringing = false;
                callState.InCall = false;
                callState.Held = false;
            }, "SessionEndedEvent");
        }

        private void GaldeviaHeadset_SessionCreatedEvent(short nConnectionId)
        {
            UpdateCallState(nConnectionId, delegate (SoftphoneCallState callState)
            {
                callState.InCall = true;
            }, "SessionCreatedEvent");
        }

        private void GaldeviaHeadset_IncomingSessionEvent(short nConnectionId)
        {
            UpdateCallState(nConnectionId, delegate (SoftphoneCallState callState)
            {
                callState.Ringing = true;
            }, "IncomingSessionEvent");
        }

        private void GaldeviaHeadset_MuteStateEvent(ushort nMute)
        {
            muteStatus = nMute == 1;
            // The keys are copied first because UpdateCallState replaces, and may remove, entries
            // while the loop runs.
            var activeIds = new List<short>(activeCallStates.Keys);
            foreach (short connectionId in activeIds)
            {
                UpdateCallState(connectionId, delegate (SoftphoneCallState callState)
                {
                    // One mute event applies to every tracked call; with no calls tracked, only
                    // muteStatus changes.
                    callState.Muted = nMute == 1;
                }, "MuteStateEvent");
            }
        }

        private void GaldeviaHeadset_HeldEvent(short nConnectionId)
        {
            UpdateCallState(nConnectionId, delegate (SoftphoneCallState callState)
            {
                callState.InCall = true;
                callState.Held = true;
            }, "HeldEvent");
        }

        private void GaldeviaHeadset_EstablishedEvent(short nConnectionId)
        {
            UpdateCallState(nConnectionId, delegate (SoftphoneCallState callState)
            {
                callState.Ringing = false;
                callState.InCall = true;
                // Takes the mute state from the last MuteStateEvent.
                callState.Muted = muteStatus;
            }, "EstablishedEvent");
        }

        private DeviceID GetOneXDeviceId()
        {
            // OneX plugin allow change device, playback device and recording device separately.
            // If there is no devices in registry, OneX uses default Windows audio devices.

            DeviceID result = new DeviceID();
            // Set when either registry value exists, even if it does not resolve to a device. In
            // that case the Windows default is not consulted, and the unresolved result is
            // returned.
            bool foundInRegistry = false;
            using (RegistryKey oneXAudioRegKey = Registry.CurrentUser.OpenSubKey(@"Software\Galdevia\Galdevia one-X Agent\Audio\"))
            {
                if (oneXAudioRegKey != null)
                {
                    // The playback device is preferred; the recording device is read only when the
                    // playback value is missing or does not resolve.
                    object regValue = oneXAudioRegKey.GetValue("ActivePlaybackDevice");
                    if (regValue != null)
                    {
                        result = deviceDataProvider.GetDeviceIdFromFriendlyName(regValue.ToString(), AudioDeviceType.PlaybackDevice);
                        foundInRegistry = true;
                    }

                    if (result.HasValue)
                    {
                        return result;
                    }

                    regValue = oneXAudioRegKey.GetValue("ActiveRealRecordingDevice");
                    if (regValue != null)
                    {
                        result = deviceDataProvider.GetDeviceIdFromFriendlyName(regValue.ToString(), AudioDeviceType.RecordingDevice);
                        foundInRegistry = true;
                    }
                }
            }

            // Also reached when the agent's registry key itself is missing.
            if (!foundInRegistry)
            {
                string defaultOneXDevice = deviceDataProvider.GetDefaultAudioDevice(AudioDeviceType.PlaybackDevice);
                result = deviceDataProvider.GetDeviceIdFromFriendlyName(defaultOneXDevice, AudioDeviceType.PlaybackDevice);
            }

            return result;
        }

        #endregion
    }
}
