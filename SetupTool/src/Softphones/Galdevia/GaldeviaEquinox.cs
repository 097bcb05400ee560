/*
 * Talks to the softphone over a per-user named pipe. It connects, registers under the product
 * name, then reads NUL-terminated JSON messages in a loop and dispatches them by message type.
 * Call updates become SoftphoneCallState objects pushed to the base class for the active device. A
 * 3-second timer keeps asking which audio device is active, and a changed device triggers a fresh
 * GetCalls request. Headset actions come back through SendEventToSoftphone as call requests keyed
 * by the call id inside the UID. Every write goes through SendJsonRequest, which does nothing
 * while the writer is null.
 */
using NLog;
using SetupTool.CallControl;
using SetupTool.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using DeviceDataProvider;
using Newtonsoft.Json.Linq;
using Timer = System.Timers.Timer;

namespace SetupTool.Softphones.Galdevia
{
    /// <summary>
    /// Client for the Galdevia Equinox / IX Workplace named pipe. Messages are single JSON objects,
    /// each sent with a trailing NUL, and each request carries a transactionId.
    /// </summary>
    public class GaldeviaEquinox
        : SoftphoneBase
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger callControlLogger = LogManager.GetLogger("callControl");

        private Timer timer;
        private StreamWriter pipeStreamWriter;
        private readonly object pipeWriteLock = new object();

        private readonly IDeviceDataProvider deviceDataProvider;
        /// <summary>
        /// Product name of the running assembly, sent as applicationId in the RegisterRequest.
        /// </summary>
        private readonly string AppId = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyProductAttribute>().Product;
        /// <summary>
        /// The pipe name includes the Windows user name, so the pipe looked for differs per
        /// logged-on user.
        /// </summary>
        private readonly string pipeName = $@"GaldeviaCSDK-{Environment.UserName}";

        #region constructor

        public GaldeviaEquinox(IDeviceDataProvider deviceDataProvider)
            : base()
        {
            this.deviceDataProvider = deviceDataProvider;
        }

        #endregion

        #region public

        public const string SoftphoneName = "Galdevia Equinox";

        public override string Name
        {
            get
            {
                return SoftphoneName;
            }
        }
        public const string SoftphoneDisplayName = "Galdevia Equinox® / Galdevia IX™ Workplace";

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

        protected override void BeforeStayingConnectedStopped()
        {
            // Sent before the connection is stopped; if the writer is already gone,
            // SendJsonRequest drops the request without error.
            SendJsonRequest($"{{ \"vnd.galdevia.clientresources.UnregisterRequest.v1\" : {{ \"transactionId\": \"{NextTran}\" }} }}");
        }

        #endregion

        #region protected

        #endregion

        #region private

        /// <summary>
        /// Transaction ids are the current local time in ticks (100 ns units), so later requests
        /// get larger ids; nothing here matches responses to ids.
        /// </summary>
        public static long NextTran => DateTime.Now.Ticks;

        private void StartMonitoringActiveDevice()
        {
            // A new timer is created for each connection; the reader's finally block stops and
            // disposes it when the session ends.
            timer = new Timer();
            timer.Elapsed += ActiveDeviceTimer_Elapsed;
            // Every 3 seconds the Elapsed handler runs on a thread-pool thread and asks the
            // softphone for its active audio device.
            timer.Interval = 3 * 1000;
            timer.Start();
        }

        private void ActiveDeviceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SyncActiveDevice(false);
        }

        public override void SyncActiveDevice(bool withDelay)
        {
            // The request text, including its transaction id, is built at call time, before any
            // delay.
            string activeDeviceRequest = $"{{\"vnd.galdevia.clientresources.call.ActiveAudioDeviceRequest.v1\": {{ \"transactionId\": \"{NextTran}\"}}}}";

            if (withDelay)
            {
                // With a delay, the request goes out on a background task after one second, and
                // this method returns at once.
                Task.Factory.StartNew(() =>
                {
                    Thread.Sleep(1000);
                    SendJsonRequest(activeDeviceRequest);
                });
            }
            else
            {
                SendJsonRequest(activeDeviceRequest);
            }
        }

        private void SendJsonRequest(string jsonRequest)
        {
            try
            {
                // One request at a time, so the timer, delayed tasks, the reader and headset
                // events never interleave their messages.
                lock (pipeWriteLock)
                if (pipeStreamWriter != null)
                {
                    logger.Trace("Request to Galdevia: {0}", JsonHelper.Prettify(jsonRequest));

                    // Trim removes stray whitespace, then a NUL marks the end of the message.
                    // Flush pushes it onto the pipe immediately instead of leaving it in the
                    // writer's buffer.
                    string messageToSend = jsonRequest.Trim() + "\0";
                    pipeStreamWriter.Write(messageToSend);
                    pipeStreamWriter.Flush();
                }
            }
            catch (Exception ex)
            {
                // Write failures, such as a broken pipe, are only logged; callers never see them.
                logger.Error(ex);
            }
        }

        private void StopMonitoringActiveDevice()
        {
            // Does nothing when monitoring never started or was already stopped.
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
        }

        protected override void ConnectToSoftphone()
        {
            NamedPipeClientStream clientStream = null;
            try
            {
                // Connect waits up to 1000 ms and throws TimeoutException when no server pipe
                // appears; the catch below swallows that silently.
                clientStream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                clientStream.Connect(1000);

                logger.Debug("Connected to {0} softphone pipe \"{1}\".", Name, pipeName);

                // When the softphone is disabled, the connection is dropped without registering;
                // the outer finally disposes the stream.
                if (!Enabled)
                    return;

                // The writer must exist before the RegisterRequest below, because SendJsonRequest
                // ignores requests while it is null.
                pipeStreamWriter = new StreamWriter(clientStream);

                this.StartMonitoringActiveDevice();
                try
                {
                    using (StreamReader reader = new StreamReader(clientStream))
                    {
                        // Registering is the first message sent; Connected is raised only when the
                        // RegisterResponse arrives in JsonMessageReceived.
                        SendJsonRequest($"{{\"vnd.galdevia.clientresources.RegisterRequest.v1\" : {{ \"applicationId\" :\"{AppId}\", \"transactionId\" : \"{NextTran}\" }} }}");

                        // A JSON object may span several lines. Lines are joined until the brace
                        // count returns to zero. For example, "{\"a\":{" gives 2 and a later "}}"
                        // gives 0, which dispatches the message. Braces inside string values are
                        // not counted.
                        int openBrackets = 0;
                        string readedJson = string.Empty;
                        while (true)
                        {
                            // ReadLine blocks until a line arrives and returns null at end of
                            // stream, when the softphone closes the pipe.
                            string line = reader.ReadLine();

                            // A null line (pipe closed) or an empty line ends the session loop.
                            if (string.IsNullOrEmpty(line))
                                break;

                            // Removes every double-quoted string, honouring backslash escapes, so
                            // only braces outside string values are counted. For example,
                            // {"s":"}"} becomes {:}, with one open and one close brace.
                            string structure = Regex.Replace(line, @"""(\\.|[^""\\])*""", "");
                            openBrackets += structure.Count(c => c == '{');
                            openBrackets -= structure.Count(c => c == '}');

                            // Lines are joined without the newline, which JSON parsing does not
                            // need.
                            readedJson += line;

                            if (openBrackets == 0)
                            {
                                // A leading NUL, such as a previous message's terminator, is
                                // removed before parsing.
                                if (readedJson.StartsWith("\0", StringComparison.Ordinal))
                                {
                                    readedJson = readedJson.Substring(1, readedJson.Length - 1);
                                }

                                // Handled synchronously on the reader thread, so a slow handler
                                // delays reading the next message.
                                JsonMessageReceived(readedJson);
                                readedJson = "";
                            }
                        }
                    }

                    pipeStreamWriter = null;
                }
                finally
                {
                    // Stops the polling timer whether the read loop ended normally or threw.
                    StopMonitoringActiveDevice();
                    // Taken under the write lock, so no sender is mid-write when the writer is
                    // disposed and cleared.
                    lock (pipeWriteLock)
                    if (pipeStreamWriter != null)
                    {
                        pipeStreamWriter.Dispose();
                        pipeStreamWriter = null;
                    }
                }

                // Reached only after a normal end of the read loop; exceptions skip this line and
                // go to the handlers below.
                RaiseDisconnectedEvent();
            }
            catch (IOException)
            {
                // A session that broke after registering is over too.
                if (Connected)
                    RaiseDisconnectedEvent();
            }
            catch (TimeoutException)
            {
            }
            catch (Exception ex)
            {
                // Any other exception is logged as a warning, and no disconnect event is raised
                // for it.
                logger.Warn(ex);
            }
            finally
            {
                // Disposing the client stream closes the pipe handle on every path, including the
                // early return when disabled.
                clientStream?.Dispose();
            }
        }

        /// <summary>
        /// Dispatches on the first property name of the object, the message type key, by substring.
        /// ".RegisterResponse" does not match "UnregisterResponse", which the softphone sends while
        /// the session is torn down. Any parse error is logged and the message is dropped.
        /// </summary>
        private void JsonMessageReceived(string jsonMessage)
        {
            try
            {
                if (string.IsNullOrEmpty(jsonMessage))
                    return;

                logger.Trace("Message from Galdevia: {0}", JsonHelper.Prettify(jsonMessage));

                JObject json = JObject.Parse(jsonMessage);
                // The message type is the name of the first top-level property; for {
                // "x.UpdatedEvent": {...} } the key is x.UpdatedEvent.
                string messageKey = ((JProperty)json.First).Name;
                if (messageKey.Contains(".RegisterResponse"))
                {
                    // Registration is confirmed, so Connected is raised and the active device is
                    // queried at once instead of waiting for the first timer tick.
                    RaiseConnectedEvent();
                    SyncActiveDevice(false);
                }
                else if (messageKey.Contains("UpdatedEvent"))
                {
                    // The event body is unwrapped twice: first the object under the message key,
                    // then the property whose name contains the call type. If that property is
                    // missing, the null access throws, and the catch below logs the message and
                    // drops it.
                    json = (JObject)json.GetValue(messageKey);
                    JProperty callProperty = json.Properties().ToList().Find(p => p.Name.Contains("vnd.galdevia.clientresources.Call"));
                    json = (JObject)json.GetValue(callProperty.Name);

                    GaldeviaEquinoxCall galdeviaEvent = JsonHelper.FromJson<GaldeviaEquinoxCall>(json.ToString());

                    UpdatedMessageReceived(galdeviaEvent);
                }
                else if (messageKey.Contains("ActiveAudioDeviceResponse"))
                {
                    JObject audioDevicesResponse = (JObject)json.GetValue(messageKey);

                    DeviceID newActiveDeviceID = new DeviceID();

                    foreach (string deviceType in new List<string>() { "playbackDevice", "recordingDevice" })
                    {
                        // Each device entry is found by a name containing playbackDevice or
                        // recordingDevice, and its deviceName is mapped to a DeviceID by friendly
                        // name.
                        JProperty deviceProperty = audioDevicesResponse.Properties().ToList().Find(p => p.Name.Contains(deviceType));
                        json = (JObject)audioDevicesResponse.GetValue(deviceProperty.Name);

                        string friendlyDeviceName = (string)json.GetValue("deviceName");
                        newActiveDeviceID = this.deviceDataProvider.GetDeviceIdFromFriendlyName(friendlyDeviceName, deviceType == "playbackDevice" ? AudioDeviceType.PlaybackDevice : AudioDeviceType.RecordingDevice);
                    }

                    // Only a change of device leads to the reset and GetCalls request in
                    // UpdateActiveDeviceCallState, so an unchanged answer to the poll causes no
                    // further traffic.
                    if (ActiveDeviceId != newActiveDeviceID)
                    {
                        UpdateActiveDeviceCallState(newActiveDeviceID);
                    }
                }
                else if(messageKey.Contains("GetCallsResponse"))
                {
                    json = (JObject)json.GetValue(messageKey);

                    JProperty callsArrayProperty = json.Properties().ToList().Find(p => p.Name.Contains("vnd.galdevia.clientresources.Call"));

                    // A response without a calls array, or with an empty one, leaves the device
                    // state untouched.
                    if(callsArrayProperty != null)
                    {
                        JArray callsArray = (JArray)json.GetValue(callsArrayProperty.Name);
                        if (callsArray.Count > 0)
                        {
                            var multiCallDeviceState = new SoftphoneMultiCallState();

                            // Calls that convert to null (remote events or unhandled states) are
                            // left out of the combined state.
                            foreach (JObject callJson in callsArray)
                            {
                                GaldeviaEquinoxCall galdeviaEvent = JsonHelper.FromJson<GaldeviaEquinoxCall>(callJson.ToString());

                                SoftphoneCallState deviceState = EquinoxCallToSoftphoneCallState(galdeviaEvent);
                                if (deviceState != null)
                                {
                                    multiCallDeviceState.AddState(deviceState);
                                }
                            }

                            // All current calls are sent together as one multi-call state for the
                            // active device.
                            UpdateMultiCallDeviceState(ActiveDeviceId, multiCallDeviceState);
                        }
                    }
                }
                else if (messageKey.Contains("Error"))
                {
                    // Error bodies are unwrapped like events and passed to ErrorMessageReceived.
                    json = (JObject)json.GetValue(messageKey);

                    GaldeviaEquinoxError galdeviaEvent = JsonHelper.FromJson<GaldeviaEquinoxError>(json.ToString());

                    ErrorMessageReceived(galdeviaEvent);
                }
                else
                {
                    // An UnregisterResponse, for example, matches none of the keys above and ends
                    // up here, where it is only logged.
                    logger.Warn("Unhandled message from Galdevia: " + messageKey);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private void ErrorMessageReceived(GaldeviaEquinoxError error)
        {
            // There is no established call.
            if (error.errorCode == 500)
            {
                // ActiveDeviceId is reset to a new DeviceID first, so UpdateActiveDeviceCallState
                // is then called with that same empty id.
                ActiveDeviceId = new DeviceID();
                UpdateActiveDeviceCallState(ActiveDeviceId);
            }
        }

        private SoftphoneCallState EquinoxCallToSoftphoneCallState(GaldeviaEquinoxCall galdeviaEvent)
        {
            if (galdeviaEvent.remote)
            {
                // Sometimes we get this event twice (probably one time every new, second time in wrong state),
                // If we get this event second time (for example: state = remote_held) and send it to device, UI is locked in an incorrect position 
                return null;
            }

            // The UID prefix "GaldeviaEquinox_" is how SendEventToSoftphone later recognizes its own
            // calls and takes back the callId.
            SoftphoneCallState deviceState = new SoftphoneCallState($"GaldeviaEquinox_{galdeviaEvent.callId}", this)
            {
                Muted = galdeviaEvent.muted
            };

            // Logging happens before the state switch, so calls in unhandled states are logged
            // even though they return null.
            callControlLogger.Info("");
            callControlLogger.Info("----- Action from Galdevia Equinox -----");
            callControlLogger.Info("GaldeviaEquinox->PC: " + galdeviaEvent.callState.ToString() + " " +
                                                     deviceState.UID);

            // Only the listed states produce a device state. For example, Held sets InCall and
            // Held, while Ended and Ignored both set Ended.
            switch (galdeviaEvent.callState)
            {
                case GaldeviaEquinoxCallState.Alerting:
                    deviceState.Ringing = true;
                    break;

                case GaldeviaEquinoxCallState.Held:
                    deviceState.InCall = true;
                    deviceState.Held = true;
                    break;

                case GaldeviaEquinoxCallState.RemoteAlerting:
                    deviceState.InCall = true;
                    deviceState.Outgoing = true;
                    break;

                case GaldeviaEquinoxCallState.Established:
                    deviceState.InCall = true;
                    break;

                case GaldeviaEquinoxCallState.Ended:
                case GaldeviaEquinoxCallState.Ignored:
                    deviceState.Ended = true;
                    break;

                // Do nothing for other events.
                default:
                    return null;
            }

            return deviceState;
        }

        private void UpdatedMessageReceived(GaldeviaEquinoxCall galdeviaEvent)
        {
            // Remote or unhandled events yield null and are dropped without touching the device.
            SoftphoneCallState deviceState = EquinoxCallToSoftphoneCallState(galdeviaEvent);
            if (deviceState != null)
            {
                UpdateMultiCallDeviceState(ActiveDeviceId, deviceState);
            }
        }

        private void UpdateActiveDeviceCallState(DeviceID newActiveDeviceId)
        {
            // A null state is passed for the new device before it becomes the active device. When
            // the new id has a value, GetCalls asks for the current calls, and the
            // GetCallsResponse branch rebuilds the device's state from them.
            UpdateMultiCallDeviceState(newActiveDeviceId, null);
            ActiveDeviceId = newActiveDeviceId;

            if (ActiveDeviceId.HasValue)
            {
                SendJsonRequest($"{{\"vnd.galdevia.clientresources.call.GetCallsRequest.v1\": {{ \"transactionId\": \"{NextTran}\"}}}}");
            }
        }

        public override void SendEventToSoftphone(SoftphoneEventType eventType, string uid)
        {
            string eventJson = string.Empty;
            // Only UIDs made by this class (prefix GaldeviaEquinox_) are acted on; events for
            // other softphones' calls are ignored.
            if (!uid.Contains("GaldeviaEquinox_"))
                return;

            // Removing the prefix recovers the softphone's call id; for example,
            // GaldeviaEquinox_17 gives 17.
            string callId = uid.Replace("GaldeviaEquinox_", "");

            callControlLogger.Info("PC->GaldeviaEquinox: " + eventType.ToString() + " " + uid);
            switch (eventType)
            {
                case SoftphoneEventType.HookOff:
                    eventJson = $"{{\"vnd.galdevia.clientresources.call.AcceptRequest.v1\": {{\"callId\": \"{callId}\",\"transactionId\": \"{NextTran}\"}}}}";
                    break;
                case SoftphoneEventType.HookOn:
                    eventJson = $"{{\"vnd.galdevia.clientresources.call.TerminateRequest.v1\": {{\"callId\": \"{callId}\",\"transactionId\": \"{NextTran}\"}}}}";
                    break;
                case SoftphoneEventType.MuteOn:
                    // The muted and held values go out as the strings "true" and "false", not as
                    // JSON booleans.
                    eventJson = $"{{\"vnd.galdevia.clientresources.call.MuteRequest.v1\": {{\"callId\": \"{callId}\", \"muted\": \"true\", \"transactionId\": \"{NextTran}\"}}}}";
                    break;
                case SoftphoneEventType.MuteOff:
                    eventJson = $"{{\"vnd.galdevia.clientresources.call.MuteRequest.v1\": {{\"callId\": \"{callId}\", \"muted\": \"false\", \"transactionId\": \"{NextTran}\"}}}}";
                    break;
                case SoftphoneEventType.Hold:
                    eventJson = $"{{\"vnd.galdevia.clientresources.call.HoldRequest.v1\": {{\"callId\": \"{callId}\", \"held\": \"true\", \"transactionId\": \"{NextTran}\"}}}}";
                    break;
                case SoftphoneEventType.Unhold:
                    eventJson = $"{{\"vnd.galdevia.clientresources.call.HoldRequest.v1\": {{\"callId\": \"{callId}\", \"held\": \"false\", \"transactionId\": \"{NextTran}\"}}}}";
                    break;
                // Reject and Ignore both map to IgnoreRequest.
                case SoftphoneEventType.Reject:
                case SoftphoneEventType.Ignore:
                    eventJson = $"{{\"vnd.galdevia.clientresources.call.IgnoreRequest.v1\": {{\"callId\": \"{callId}\",\"transactionId\": \"{NextTran}\"}}}}";
                    break;
                default:
                    logger.Warn("Unhandled softphone event type: {0}, callId: {1}", eventType.ToString(), callId);
                    break;
            }

            // Unhandled event types leave eventJson empty, so nothing is sent.
            if (!string.IsNullOrEmpty(eventJson))
            {
                SendJsonRequest(eventJson);
            }
        }

        #endregion
    }

    /// <summary>
    /// Deserialized from one call object in UpdatedEvent and GetCallsResponse messages. callId
    /// becomes the number in the GaldeviaEquinox_ UID, and calls with remote set are skipped during
    /// conversion.
    /// </summary>
    public class GaldeviaEquinoxCall
    {
        public uint callId { get; set; }
        public GaldeviaEquinoxCallState callState { get; set; }
        public bool muted { get; set; }
        public bool remote { get; set; }
        public bool remoteIdentityPrivacy { get; set; }
        public string remotePartyName { get; set; }
        public string remotePartyNumber { get; set; }
        public string subject { get; set; }
    }

    /// <summary>
    /// Body of an Error message; only errorCode is read, and the value 500 resets the active
    /// device.
    /// </summary>
    public class GaldeviaEquinoxError
    {
        public string displayMessage { get; set; }
        public int errorCode { get; set; }
        public string errorMessage { get; set; }
    }
}
