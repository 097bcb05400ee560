/*
 * Wraps the headset HID, configuration, call-control and firmware-update libraries behind
 * IDeviceDataProvider, keeping one HsDeviceContext per connected device in a concurrent dictionary
 * keyed by the serial-derived DeviceID. The HID monitor's insert, remove and enumeration-done
 * callbacks build and tear down those contexts, start a periodic ping per device, and release
 * callers of GetDevicesLite once the first enumeration completes. Public queries and commands look
 * up a context, refuse to run while that device is in a firmware update, call the library, and
 * turn non-OK status codes into DeviceDataProviderException through ThrowConfigException or
 * ThrowCallControlException. Firmware-update calls share one library session guarded by
 * fwuApiLock, with the selected device, staged file path, enabled flag and parsed file info
 * carried across start, status, stop and complete. Library callbacks are re-raised as the
 * provider's config, call-control, status and device events.
 */
using HeadsetApi;
using HsHid;
using NAudio.CoreAudioApi;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using UsbHid;

namespace DeviceDataProvider
{
    /// <summary>
    /// Returns information about devices connected to the computer
    /// and provides control over those devices.
    /// </summary>
    public class HsDeviceDataProvider : IDeviceDataProvider
    {
        /// <summary>
        /// One NLog logger shared by all instances and by the static Main harness; entries are
        /// tagged with this class name.
        /// </summary>
        protected static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Serializes the firmware-update entry points (start, stop, complete, status, file info),
        /// which all drive the same static HsFirmwareUpdate session and the shared fields
        /// firmwareFileInfo and lastFWUDeviceId plus the callback handler's path and flag. Monitor
        /// locks are reentrant, so StartFirmwareUpdate can call GetFirmwareInfo while it already
        /// holds this lock.
        /// </summary>
        private readonly object fwuApiLock = new object();

        /// <summary>
        /// Default (empty) value for EHS phone name.
        /// </summary>
        public string DEFAULT_PHONE_NAME = "-";

        /// <summary>
        /// Default (empty) value for EHS phone slider position.
        /// </summary>
        public string DEFAULT_SLIDER_POSITION = "-";

        /// <summary>
        /// Time (in millisecond) to wait between ping commands...
        /// </summary>
        public int PING_TIMEOUT = 5000;


        /// <summary>
        /// Used for connecting to device enumeration completion.
        /// </summary>
        private ManualResetEvent enumDoneEvent;

        /// <summary>
        /// Holds contexts and API object pointers for all connected devices
        /// </summary>
        private ConcurrentDictionary<DeviceID, HsDeviceContext> connectedDevices;

        /// <summary>
        /// Object for Firmware Update class
        /// </summary>
        private readonly HsFirmwareUpdate _hsFirmwareUpdate;

        /// <summary>
        /// Object for Media Status class
        /// </summary>
        private HsMediaStatus _hsMedia;

        /// <summary>
        /// Object for HID monitor class
        /// </summary>
        private HsHid.HsHidMonitor _hsHidMonitor;

        /// <summary>
        /// object for callback handler
        /// </summary>
        private HsCallBackHandler _callbackHandler;

        /// <summary>
        /// Object for easy access to firmware file information.
        /// </summary>
        private FirmwareInfo firmwareFileInfo;

        /// <summary>
        /// ID of the last firmware update device.
        /// </summary>
        private DeviceID lastFWUDeviceId;

        /// <summary>
        ///Firmware Update notify callback method
        /// </summary>
        [MarshalAs(UnmanagedType.FunctionPtr)]
        private HsFirmwareUpdate.NotifyCallbackType _notifyCallback;

        /// <summary>
        /// Firmware Update progress callback method
        /// </summary>
        [MarshalAs(UnmanagedType.FunctionPtr)]
        private HsFirmwareUpdate.ProgressCallbackType _progressCallback;

        /// <summary>
        /// Firmware Update status callback method
        /// </summary>
        [MarshalAs(UnmanagedType.FunctionPtr)]
        private HsFirmwareUpdate.StatusCallbackType _statusCallback;

        /// <summary>
        ///Firmware Update progress callback method for Pro Product
        /// </summary>
        private HsFirmwareUpdate.ProgressCallbackType _progressCallbackPP;

        /// <summary>
        /// Firmware Update status callback method for Pro Product
        /// </summary>
        private HsFirmwareUpdate.StatusCallbackType _statusCallbackPP;

        #region Event handlers

        /// <summary>
        /// Register this to get events when the configuration is updated in device
        /// </summary>
        public event ConfigMessageHandler OnConfigMessage;

        /// <summary>
        /// Register this to get events when call control messages are sent to device
        /// </summary>
        public event CallControlMessageHandler OnCallControlMessage;

        /// <summary>
        /// Register this to get events when device status updates are sent to device
        /// </summary>
        public event UpdateHeadsetStatusMessageHandler OnUpdateHeadsetStatusMessage;

        /// <summary>
        /// Register this to get events when new devices are inserted to computer
        /// </summary>
        public event UsbDeviceEventHandler OnDeviceInserted;

        /// <summary>
        /// Register this to get events when devices are removed from computer
        /// </summary>
        public event UsbDeviceEventHandler OnDeviceRemoved;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public HsDeviceDataProvider()
        {
            // Created unsignaled and never reset in this class: GetDevicesLite blocks on it until
            // OnHidEnumerationDoneFunc sets it, and from then on every wait returns at once.
            enumDoneEvent = new ManualResetEvent(false);
            // Filled and emptied by the HID insert and remove handlers while public calls read it
            // from caller threads; GetDeviceContext turns a missing key into
            // ERROR_DEVICE_NOT_FOUND.
            connectedDevices = new ConcurrentDictionary<DeviceID, HsDeviceContext>();
            // Its SelectedFwuDevice is what IsFWUEnabled, SelectFWUDevice, RefreshFWUDevice and
            // the insertion handler inspect; most of the update API is used through static
            // HsFirmwareUpdate methods instead.
            _hsFirmwareUpdate = new HsFirmwareUpdate();
            _hsMedia = new HsMediaStatus();
            _hsHidMonitor = new HsHidMonitor(true);
            // Holds the firmware-update state shared between calls: the enabled flag that makes a
            // device busy, the staged file path that stop and complete delete, and the latest
            // status info read by GetFirmwareUpdateStatus.
            _callbackHandler = new HsCallBackHandler();

            // Register callbacks for Firmware Update
            _notifyCallback = new HsFirmwareUpdate.NotifyCallbackType(_callbackHandler.fwuNotifyCallback);
            // These three delegates are handed to HsFirmwareUpdate.RegisterForEvents in
            // SelectFWUDevice each time a session is built; keeping them in fields keeps them
            // reachable for the whole lifetime of the provider, not only during that call.
            _progressCallback = new HsFirmwareUpdate.ProgressCallbackType(_callbackHandler.fwuProgressCallback);
            _statusCallback = new HsFirmwareUpdate.StatusCallbackType(_callbackHandler.fwuStatusCallback);

            // Create callbacks for Pro Product firmware
            _progressCallbackPP = new HsFirmwareUpdate.ProgressCallbackType(_callbackHandler.fwuProgressCallback);
            _statusCallbackPP = new HsFirmwareUpdate.StatusCallbackType(_callbackHandler.fwuStatusCallback);
            // The Pro Product delegates point at the same handler methods as the ones registered
            // through RegisterForEvents but arrive through the instance events of
            // _hsFirmwareUpdate, so both routes update the same status kept in the callback
            // handler.
            _hsFirmwareUpdate.ProgressCallbackEvent += _progressCallbackPP;
            _hsFirmwareUpdate.StatusCallbackEvent += _statusCallbackPP;

            // Subscribe for HID device events
            _hsHidMonitor.OnHidDeviceInserted += OnHidDeviceInsertedFunc;
            _hsHidMonitor.OnHidDeviceRemoved += OnHidDeviceRemovedFunc;
            _hsHidMonitor.OnHidEnumerationDone += OnHidEnumerationDoneFunc;

            // Started only after all three handlers are attached, so devices reported during the
            // initial enumeration already reach OnHidDeviceInsertedFunc and the enumeration-done
            // signal cannot be raised before its handler exists.
            _hsHidMonitor.Start();
        }

        /// <summary>
        /// Sets the culture for Properties.Resources lookups; it is static and process-wide, so
        /// every provider instance formats the messages of later exceptions in this culture.
        /// </summary>
        public static void SetCultureInfo(System.Globalization.CultureInfo cultureInfo)
        {
            Properties.Resources.Culture = cultureInfo;
        }

        /// <summary>
        /// Manual test harness: builds a provider, lists devices twice with GetDevices and twice
        /// with GetDevicesLite one second apart, dumps the settings of each device, then writes two
        /// phone names through UpdateSettings and reads each back. An exception escaping any step
        /// is logged by the outer catch and ends the run.
        /// </summary>
        private static void Main()
        { 
            try
            {
                logger.Info("------------------------------Start...");
                logger.Info("------------------------------");
                logger.Info("{0} Start...", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                // Construction already starts the HID monitor, so devices begin arriving through
                // the monitor callbacks while the calls below run.
                IDeviceDataProvider deviceDataProvider = new HsDeviceDataProvider();
                logger.Info("deviceDataProvider instantiated...");
                logger.Info("{0} deviceDataProvider instantiated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                for (int k = 0; k < 2; k++)
                {
                    // Unlike GetDevicesLite, GetDevices doesn't wait on enumDoneEvent before
                    // asking the library for compatible devices.
                    List<Device> devs = deviceDataProvider.GetDevices();
                    if (devs == null)
                    {
                        logger.Error("list is null!");
                        logger.Error("{0} list is null!", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                        return;
                    }
                    logger.Info("Number of devices = " + devs.Count.ToString());
                    logger.Debug("{0} Number of devices = {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), devs.Count.ToString());
                    for (int i = 0; i < devs.Count; i++)
                    {
                        logger.Debug("devs[{0}]: ", i);
                        logger.Debug("{0} devs[{1}]:", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), i);
                        logger.Debug("DeviceId = {0}", devs[i].DeviceId);
                        logger.Debug("{0} DeviceId = {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), devs[i].DeviceId);
                        logger.Debug("modelNameFP = {0}", devs[i].modelNameFP);
                        logger.Debug("{0} modelNameFP = {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), devs[i].modelNameFP);
                        logger.Debug("modelNamePP = {0}", devs[i].modelNamePP);
                        logger.Debug("{0} modelNamePP = {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), devs[i].modelNamePP);
                        logger.Debug("firmwareVersionFP = {0}", devs[i].firmwareVersionFP);
                        logger.Debug("{0} firmwareVersionFP = {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), devs[i].firmwareVersionFP);
                        logger.Debug("firmwareVersionPP = {0}", devs[i].firmwareVersionPP);
                        logger.Debug("{0} firmwareVersionPP = {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), devs[i].firmwareVersionPP);
                        logger.Debug("firmwareBuildDateFP = {0}", devs[i].firmwareBuildDateFP);
                        logger.Debug("{0} firmwareBuilddateFP = {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), devs[i].firmwareBuildDateFP);
                        logger.Debug("firmwareBuildDatePP = {0}", devs[i].firmwareBuildDatePP);
                        logger.Debug("{0} firmwareBuilddatePP = {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), devs[i].firmwareBuildDatePP);
                    }
                    logger.Debug("Stop.");
                    logger.Debug("{0} Stop.", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    Thread.Sleep(1000);
                }
                logger.Debug("Testing of GetDevices() completed.");
                logger.Debug("{0} Testing of GetDevices() completed.", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                Thread.Sleep(3000);
                for (int k = 0; k < 2; k++)
                {
                    // GetDevicesLite blocks here until the HID monitor has finished its first
                    // enumeration.
                    List<DeviceLite> devs = deviceDataProvider.GetDevicesLite();
                    if (devs == null)
                    {
                        logger.Error("list is null!");
                        logger.Error("{0} list is null!", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                        return;
                    }
                    logger.Debug("Number of devices = " + devs.Count.ToString());
                    logger.Debug("{0} Number of devices = {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), devs.Count.ToString());
                    for (int i = 0; i < devs.Count; i++)
                    {
                        logger.Debug("devs[{0}]: ", i);
                        logger.Debug("{0} devs[{1}]:", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), i);
                        logger.Debug("DeviceId = {0}", devs[i].deviceId);
                        logger.Debug("{0} DeviceId = {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), devs[i].deviceId);
                        logger.Debug("modelName = {0}", devs[i].modelName);
                        logger.Debug("{0} modelName = {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), devs[i].modelName);
                    }
                    logger.Debug("Stop.");
                    logger.Debug("{0} Stop.", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    Thread.Sleep(1000);
                }
                logger.Debug("Testing of GetDevicesLite() completed.");
                logger.Debug("{0} Testing of GetDevicesLite() completed.", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                Thread.Sleep(3000);
                // This one list drives both settings loops below; a device inserted after this
                // call isn't visited by either of them.
                List<DeviceLite> devlist = deviceDataProvider.GetDevicesLite();
                foreach (var dev in devlist)
                {
                    DeviceSettings settings = deviceDataProvider.GetSettings(dev.deviceId);
                    logger.Debug("GetSettings({0}):", dev.deviceId);
                    // GetSettings returns null for any group none of whose values were found,
                    // which is why each group is tested before its values are logged.
                    if (settings.General != null)
                    {
                        logger.Debug("Auto mute = {0}", settings.General.AutoMute);
                        logger.Debug("Power Mode = {0}", settings.General.PowerMode);
                        logger.Debug("Auto answer = {0}", settings.General.AutoAnswer);
                        logger.Debug("Secondary deregister at hook-on = {0}", settings.General.SecondaryDeregisterAtHookon);
                        logger.Debug("Power levels (FP) = {0}", settings.General.PowerLevelsFP);
                        logger.Debug("ANC = {0}", settings.General.ANC);
                        logger.Debug("Noise reduction = {0}", settings.General.NoiseReduction);
                        logger.Debug("Silent mode = {0}", settings.General.SilentMode);
                        logger.Debug("Silent charging = {0}", settings.General.SilentCharging);
                        logger.Debug("Equalizer = {0}", settings.General.Equalizer);
                        logger.Debug("Ring tone (base) = {0}", settings.General.RingToneBase);
                        logger.Debug("Ringer volume (base) = {0}", settings.General.RingerVolumeBase);
                        logger.Debug("Ring tone (headset) = {0}", settings.General.EHSSettings.RingToneHeadset);
                        logger.Debug("Ringer volume (headset) = {0}", settings.General.EHSSettings.RingerVolumeHeadset);
                        logger.Debug("Phone name = {0}", settings.General.EHSSettings.PhoneName);
                        logger.Debug("Slider position = {0}", settings.General.EHSSettings.SliderPosition);
                        logger.Debug("Announce new conference member = {0}", settings.General.AnnounceNewConferenceMember);
                        logger.Debug("Audio feedback = {0}", settings.General.AudioFeedback);
                    }
                    if (settings.AudioPrompt != null)
                    {
                        logger.Debug("\"Headset subscribed\" voice prompt = {0}", settings.AudioPrompt.HeadsetSubscribedVoicePrompt);
                        logger.Debug("\"Registering\" voice prompt = {0}", settings.AudioPrompt.RegisteringVoicePrompt);
                        logger.Debug("\"Mute deactivated\" voice prompt = {0}", settings.AudioPrompt.MuteDeactivatedVoicePrompt);
                        logger.Debug("\"Coverage warning\" voice prompt = {0}", settings.AudioPrompt.CoverageWarningVoicePrompt);
                        logger.Debug("\"Language\" voice prompt = {0}", settings.AudioPrompt.VoicePromptLanguage);
                    }
                    if (settings.LEDSettings != null)
                    {
                        logger.Debug("Call LED = {0}", settings.LEDSettings.WiredHSLED.CallLED);
                        logger.Debug("Mute LED = {0}", settings.LEDSettings.WiredHSLED.MuteLED);
                    }
                }
                logger.Debug("Testing of GetSettings(serial) completed.");
                Thread.Sleep(3000);
                logger.Debug("-------------------------");
                logger.Debug("BEGIN UpdateSettings test");
                logger.Debug("-------------------------");
                foreach (var dev in devlist)
                {
                    logger.Debug("GetSettings({0}):", dev.deviceId);
                    DeviceSettings settings = deviceDataProvider.GetSettings(dev.deviceId);
                    // Only devices whose general settings carry an EHS block take part in the
                    // write test.
                    if ((settings.General != null) && (settings.General.EHSSettings != null))
                    {
                        logger.Debug("Get Phone name = {0}", settings.General.EHSSettings.PhoneName);
                        logger.Debug("Get Slider position = {0}", settings.General.EHSSettings.SliderPosition);
                        try
                        {
                            logger.Debug("--------");
                            // A name other than DEFAULT_PHONE_NAME makes UpdateSettings push the
                            // EHS configuration and look up a slider position for it in
                            // SendXmlConfigToDevice; a name without a slider position ends in an
                            // exception, which is logged and the loop goes on.
                            settings.General.EHSSettings.PhoneName = "Test_Full";
                            logger.Debug("Update Phone name = {0}", settings.General.EHSSettings.PhoneName);
                            deviceDataProvider.UpdateSettings(dev.deviceId, settings);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex);
                        }
                        // Reading back after the update shows what the device now reports rather
                        // than the locally edited object.
                        settings = deviceDataProvider.GetSettings(dev.deviceId);
                        logger.Debug("Get Phone name = {0}", settings.General.EHSSettings.PhoneName);
                        logger.Debug("Get Slider position = {0}", settings.General.EHSSettings.SliderPosition);
                        Thread.Sleep(3000);
                        try
                        {
                            logger.Debug("--------");
                            settings.General.EHSSettings.PhoneName = "Test_Subset";
                            logger.Debug("Update Phone name = {0}", settings.General.EHSSettings.PhoneName);
                            deviceDataProvider.UpdateSettings(dev.deviceId, settings);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex);
                        }
                        settings = deviceDataProvider.GetSettings(dev.deviceId);
                        logger.Debug("Get Phone name = {0}", settings.General.EHSSettings.PhoneName);
                        logger.Debug("Get Slider position = {0}", settings.General.EHSSettings.SliderPosition);
                    }
                }
                logger.Debug("-----------------------");
                logger.Debug("END UpdateSettings test");
                logger.Debug("-----------------------");
            }
            catch (Exception ex)
            {
                // Catches whatever the harness steps throw so the run ends with a logged error
                // instead of an unhandled exception.
                logger.Error(ex);
            }
        }
        #endregion

        #region IDeviceDataProvider implementation

        /// <summary>
        /// Returns a short entry (id and model name) for each compatible device, leaving out the
        /// device under firmware update. It waits for the first HID enumeration, so during startup
        /// it blocks until OnHidEnumerationDoneFunc signals; that handler sets the event before
        /// calling it for this reason.
        /// </summary>
        public List<DeviceLite> GetDevicesLite()
        {
            logger.Trace("Enter function");

            // need to wait enumeration
            enumDoneEvent.WaitOne();
            logger.Debug("wait done for device enumeration");

            List<DeviceLite> ret = new List<DeviceLite>();

            // get compatible HID devices
            List<HsCommunication.DeviceInfo> compatibleDevices = null;
            // The library fills the list passed by ref; only the serial number and device type of
            // each entry are read below.
            HsConfiguration.FindCompatibleDevicesLite(ref compatibleDevices);

            // The firmware-update filter is applied here after the lookup, whereas GetDevices
            // hands IsFWUEnabled to FindCompatibleDevices for the library to apply.
            foreach (var d in compatibleDevices.Where(d => !IsFWUEnabled(d.SerialNumber)))
            {
                DeviceLite devInfo = new DeviceLite
                {
                    deviceId = DeviceID.FromSerialNumber(d.SerialNumber),
                    modelName = d.DeviceType
                };
                ret.Add(devInfo);
            }

            logger.Trace("Leave function");
            return ret;
        }

        /// <summary>
        /// Get a list of devices connected to the host computer
        /// </summary>
        /// <returns>See <see cref="Device"/></returns>
        public List<Device> GetDevices()
        {
            // Builds a full Device record per compatible device, with battery and smart-release
            // values converted by GetBatteryLevel and GetSmartReleaseHeadsetType. It reads device
            // info from the library lookup rather than from connectedDevices, so it doesn't depend
            // on a context having been built for the device.
            logger.Debug("Entered the function");
            List<Device> ret = new List<Device>();

            // get compatible HID devices
            // if firmware update enabled hide the device from the device list
            List<HsCommunication.DeviceInfo> compatibleDevices = null;
            HsConfiguration.FindCompatibleDevices(ref compatibleDevices, IsFWUEnabled);

            foreach (var d in compatibleDevices)
            {
                // DeviceId comes from the reported serial number, the same key
                // OnHidDeviceInsertedFunc uses for connectedDevices, so ids returned here can be
                // passed back to the other calls.
                Device devInfo = new Device
                {
                    DeviceId = DeviceID.FromSerialNumber(d.SerialNumber),
                    modelNameFP = d.DeviceType,
                    modelNamePP = d.DeviceTypePP,
                    modelNameSpeakerphone = d.DeviceTypeSpeakerphone,
                    firmwareVersionFP = d.firmwareVersion,
                    firmwareVersionPP = d.firmwareVersionPP,
                    firmwareBuildDateFP = d.firmwareBuilddate,
                    firmwareBuildDatePP = d.firmwareBuilddatePP,
                    batteryCharging = d.batteryCharging,
                    batteryLevel = GetBatteryLevel(d.batteryLevel),
                    smartReleaseHeadset = GetSmartReleaseHeadsetType(d.SmartReleaseHeadset)
                };
                ret.Add(devInfo);
            }
            logger.Trace($"Leaving function, returning {ret.Count} devices");
            return ret;
        }

        /// <summary>
        /// Get information about a single device connected to the host computer
        /// </summary>
        /// <param name="deviceId">Identifies wanted device (<see cref="Device"/>)</param>
        /// <returns><see cref="Device"/></returns>
        /// <exception cref="DeviceDataProviderException">ERROR_UNKNOWN - Device IPUI was not found from device context or device context was not found</exception>
        /// <exception cref="DeviceDataProviderException">ERROR_DEVICE_NOT_FOUND - Device was not found</exception>
        public Device GetDevice(DeviceID deviceId)
        {
            // Log entry with parameters
            logger.Debug("Entered the function; DeviceId={0}", deviceId);

            // The busy check runs before any lookup, so a device under firmware update gets
            // ERROR_DEVICE_BUSY even when its context is also missing.
            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            // Throws ERROR_DEVICE_NOT_FOUND when no context is registered for this serial, for
            // example after removal or after its configuration selection failed on insertion.
            var context = GetDeviceContext(deviceId);

            // get device information
            var config = context.config;
            // The insertion handler adds the context to connectedDevices before it assigns config,
            // so a call racing with an insertion can find config still null.
            if (config == null)
            {
                string message = string.Format(Properties.Resources.ConfigForDeviceWithSerialKeyIsNull, deviceId.SerialNumber);
                throw new DeviceDataProviderException(Properties.Resources.UnknownErrorEncountered, message, ErrorType.ERROR_UNKNOWN);
            }

            HsCommunication.DeviceInfo cmDevice = null;
            // The library fills cmDevice by ref; an empty serial in it is reported as the device
            // not being found rather than as an unknown error.
            config.GetHeadsetDeviceInfo(ref cmDevice);
            string cmDeviceSerial = cmDevice.SerialNumber;
            if (string.IsNullOrEmpty(cmDeviceSerial))
            {
                string message = string.Format(Properties.Resources.DeviceWithSerialKeyWasNotFound, deviceId.SerialNumber);
                throw new DeviceDataProviderException(Properties.Resources.DeviceNotFound, message, ErrorType.ERROR_DEVICE_NOT_FOUND);
            }

            // Same fields as in GetDevices, but taken from this device's own configuration object
            // rather than from a compatible-device scan.
            Device ret = new Device
            {
                DeviceId = DeviceID.FromSerialNumber(cmDeviceSerial),
                modelNameFP = cmDevice.DeviceType,
                modelNamePP = cmDevice.DeviceTypePP,
                modelNameSpeakerphone = cmDevice.DeviceTypeSpeakerphone,
                firmwareVersionFP = cmDevice.firmwareVersion,
                firmwareVersionPP = cmDevice.firmwareVersionPP,
                firmwareBuildDateFP = cmDevice.firmwareBuilddate,
                firmwareBuildDatePP = cmDevice.firmwareBuilddatePP,
                batteryCharging = cmDevice.batteryCharging,
                batteryLevel = GetBatteryLevel(cmDevice.batteryLevel),
                smartReleaseHeadset = GetSmartReleaseHeadsetType(cmDevice.SmartReleaseHeadset)
            };

            // Log exit with return value
            logger.Trace($"Leaving function, returning result = {ret?.ToString()}");
            return ret;
        }

        /// <summary>
        /// Get settings of given device
        /// </summary>
        /// <param name="deviceId">Identifies wanted device (<see cref="Device"/>)</param>
        /// <returns>All specified settings in <see cref="DeviceSettings"/> of the device</returns>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public DeviceSettings GetSettings(DeviceID deviceId)
        {
            // Reads every known setting from the device and returns them grouped as General,
            // AudioPrompt and LEDSettings, with a group set to null when none of its values were
            // found. Each raw value is accepted only below a bound per setting; any value at or
            // above it leaves that property unset.
            logger.Debug("Entered the function; DeviceId={0}", deviceId);

            // The busy check comes before the three device reads below, so nothing is fetched from
            // a device under firmware update.
            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            //Instead of calling HsConfiguration_GetSetting one by one, get config from device and respective getters
            GetConfigFromDevice(deviceId);
            // These reads must run before the getters below, which all read through the context's
            // configuration object; a non-OK status from any of them throws and no settings are
            // returned.
            GetEhsInfo(deviceId);
            GetLanguageIdsFromDevice(deviceId);

            // The starting value is overwritten by the first getter before it is ever tested.
            int value = 0xFE;
            DeviceSettings settings = new DeviceSettings();
            settings.General = new GeneralSettings();
            settings.AudioPrompt = new AudioPromptSettings();
            settings.LEDSettings = new LEDSettings();
            settings.LEDSettings.WiredHSLED = new WiredHSLED();

            //Determine if the given setting is found in the device.
            bool isDataFoundFromGeneralSettings = false;
            // One flag per returned group; a group survives only if at least one of its settings
            // passed its range check or, for General, the phone-name lookup succeeded or fell back
            // to defaults.
            bool isDataFoundFromAudioPrompt = false;
            bool isDataFoundFromWiredHeadset = false;

            //Get HsConfiguration from device context
            HsConfiguration config = GetDeviceContext(deviceId).config;

            // Each check accepts 0 up to one below the bound: boolean settings need a value below
            // 2 (0 is false, 1 is true), enum settings a value below their count of accepted
            // values. For example AUTO_MUTE returning 1 sets AutoMute to true, while 2 or more
            // leaves AutoMute untouched.
            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.AUTO_MUTE);
            if (value < 0x2) { settings.General.AutoMute = Convert.ToBoolean(value); isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.POWER_MODE);
            // Power mode values 0 to 3 are cast straight to PowerModeType; SetGeneralSettings
            // later converts the enum back to the same number.
            if (value < 0x4) { settings.General.PowerMode = (PowerModeType)value; isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.BASE_TIME_FORMAT);
            if (value < 0x4) { settings.General.BaseTimeFormat = (BaseTimeFormat)value; isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.AUTO_ANSWER);
            if (value < 0x2) { settings.General.AutoAnswer = Convert.ToBoolean(value); isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.SECONDARY_DEREGISTER_AT_HOOK_ON);
            if (value < 0x2) { settings.General.SecondaryDeregisterAtHookon = Convert.ToBoolean(value); isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.MY_SIDE_TONE_LEVEL);
            // MY_SIDE_TONE_LEVEL is stored in PowerLevelsFP; values 0 to 6 are cast directly, and
            // SetGeneralSettings writes that same property back to the same setting id.
            if (value < 0x7) { settings.General.PowerLevelsFP = (PowerLevelsType)value; isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.ACTIVE_AUDIO_DEVICE);
            if (value < 0x3) { settings.General.ActiveAudioDevice = (ActiveAudioDeviceType)value; isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.NOISE_REDUCTION);
            if (value < 0x2) { settings.General.NoiseReduction = Convert.ToBoolean(value); isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.ANC_ENABLED);
            if (value < 0x2) { settings.General.ANC = Convert.ToBoolean(value); isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.ANC_ON_MODE);
            if (value < 0x2) { settings.General.AncOnSettings = (AncOnSettingsType)value; isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.SILENT_MODE_ACTIVATED);
            if (value < 0x2) { settings.General.SilentMode = (SilentModeType)value; isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.SILENT_MODE_ENABLED);
            if (value < 0x2) { settings.General.SilentCharging = (SilentChargingType)value; isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.EQUALIZER_CONFIGURATION);
            if (value < 0x3) { settings.General.Equalizer = (EqualizerType)value; isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.MY_MELODY);
            // EHSSettings is created by whichever of the headset melody, headset volume or
            // phone-name steps first needs it; every branch of the phone-name status check below
            // creates it, so it is never null once that check has run.
            if (value < 0x5) { if (settings.General.EHSSettings == null) { settings.General.EHSSettings = new EHSSettings(); }; settings.General.EHSSettings.RingToneHeadset = (RingToneType)value; isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.BASE_INCOMING_MELODY);
            // The base ring tone uses the same 0 to 4 range as the headset melody but counts
            // toward General only.
            if (value < 0x5) { settings.General.RingToneBase = (RingToneType)value; isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.MY_MELODY_VOLUME);
            // Raw headset volume 0 to 5 is shifted to 1 to 6 for callers: raw 2 becomes
            // RingerVolumeHeadset 3, and SetAudioSettings subtracts 1 again before writing.
            if (value < 0x6) { if (settings.General.EHSSettings == null) { settings.General.EHSSettings = new EHSSettings(); }; settings.General.EHSSettings.RingerVolumeHeadset = value + 1; isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.BASE_INCOMING_VOLUME);
            // Base ringer volume follows the same shift, so raw 5 is reported as 6.
            if (value < 0x6) { settings.General.RingerVolumeBase = value + 1; isDataFoundFromGeneralSettings = true; }

            //Use new status API to see if phone name and slider position were found.
            UsbCfgApiStatusType status;
            string ehsPhoneName = string.Empty;
            string ehsPhoneSliderPos = string.Empty;
            // The status decides how the phone name is reported: OK gives the device values,
            // EHS_NOT_SUPPORTED a null name, a missing external database DEFAULT_PHONE_NAME with
            // DEFAULT_SLIDER_POSITION, and any other status is logged and also gives a null name.
            // A null or default name later makes SendXmlConfigToDevice skip the EHS push, so
            // writing back unchanged settings sends no EHS data.
            status = config.HsConfiguration_GetPhoneNameAndSliderPos(ref ehsPhoneName, ref ehsPhoneSliderPos);
            if (status == UsbCfgApiStatusType.API_STATUS_OK)
            {
                if (settings.General.EHSSettings == null) { settings.General.EHSSettings = new EHSSettings(); }
                settings.General.EHSSettings.PhoneName = ehsPhoneName;
                settings.General.EHSSettings.SliderPosition = ehsPhoneSliderPos;
                isDataFoundFromGeneralSettings = true;
                logger.Debug($"Success, phone name and slider position found, phoneName=\"{ehsPhoneName}\", sliderPosition=\"{ehsPhoneSliderPos}\"");
            }
            else if (status == UsbCfgApiStatusType.API_EHS_NOT_SUPPORTED)
            {
                if (settings.General.EHSSettings == null) { settings.General.EHSSettings = new EHSSettings(); }
                // In this branch and the error branch the General flag is left as it was, so the
                // phone name alone doesn't keep General in the result.
                settings.General.EHSSettings.PhoneName = null;
                logger.Debug($"EHS not supported, status={status}");
            }
            else if (status == UsbCfgApiStatusType.API_EXTERNAL_EHS_DATABASE_MISSING)
            {
                logger.Debug($"EHS default values used, status={status}");
                if (settings.General.EHSSettings == null) { settings.General.EHSSettings = new EHSSettings(); }
                settings.General.EHSSettings.PhoneName = DEFAULT_PHONE_NAME;
                settings.General.EHSSettings.SliderPosition = DEFAULT_SLIDER_POSITION;
                isDataFoundFromGeneralSettings = true;
            }
            else
            {
                string errorMessage = string.Format("Phone name and/or slider position not found, phoneName=\"{0}\", sliderPosition=\"{1}\", status={2}",
                    ehsPhoneName, ehsPhoneSliderPos, status);
                logger.Error(errorMessage);
                if (settings.General.EHSSettings == null) { settings.General.EHSSettings = new EHSSettings(); }
                settings.General.EHSSettings.PhoneName = null;
            }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.TONE_VOLUME);
            // Tone volume accepts 0 to 2 and counts toward General.
            if (value < 0x3) { settings.General.ToneVolume = (ToneVolumeType)value; isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.ANNOUNCE_NEW_CONFERENCE_MEMBER);
            if (value < 0x2) { settings.General.AnnounceNewConferenceMember = Convert.ToBoolean(value); isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.AUDIO_FEEDBACK);
            if (value < 0x2) { settings.General.AudioFeedback = (AudioFeedbackType)value; isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.VP_HS_SUBSCRIBED);
            // Voice prompt switches set the AudioPrompt flag rather than the General one, so
            // AudioPrompt survives only if one of them, the prompt level or the language was
            // found.
            if (value < 0x2) { settings.AudioPrompt.HeadsetSubscribedVoicePrompt = Convert.ToBoolean(value); isDataFoundFromAudioPrompt = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.VP_REGISTERING);
            if (value < 0x2) { settings.AudioPrompt.RegisteringVoicePrompt = Convert.ToBoolean(value); isDataFoundFromAudioPrompt = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.VP_MUTE_DEACTIVATED);
            if (value < 0x2) { settings.AudioPrompt.MuteDeactivatedVoicePrompt = Convert.ToBoolean(value); isDataFoundFromAudioPrompt = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.VP_COVERAGE_WARNING);
            if (value < 0x2) { settings.AudioPrompt.CoverageWarningVoicePrompt = Convert.ToBoolean(value); isDataFoundFromAudioPrompt = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.INCOMING_CALL_PRIORITY_ACTIVATED);
            // Incoming call priority and web app support are single on/off values, accepted only
            // as 0 or 1.
            if (value < 0x2) { settings.General.IncomingCallPriority = (IncomingCallPriorityType)value; isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.WEB_APP_SUPPORT_ENABLED);
            if (value < 0x2) { settings.General.WebAppSupport = Convert.ToBoolean(value); isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.VP_AUDIO_PROMPT_LEVEL);
            // Audio prompt level accepts 0 to 3 and belongs to the AudioPrompt group.
            if (value < 0x4) { settings.AudioPrompt.AudioPromptLevel = (AudioPromptLevelType)value; isDataFoundFromAudioPrompt = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.MIC_CODEC_GAIN_OFFSET);
            // Mic codec gain offset accepts 0 to 4 and is cast straight to MicCodecGainOffsetType.
            if (value < 0x5) { settings.General.MicCodecGainOffset = (MicCodecGainOffsetType)value; isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.HEADSET_RADIO_LINK);
            if (value < 0x2) { settings.General.HeadsetRadioLink = (HeadsetRadioLinkType)value; isDataFoundFromGeneralSettings = true; }

            int? voicePromptLanguage = null;
            // The language comes back through ref as a nullable int; on OK it is stored as is, and
            // on either failure path the property is null, which SetAudioPrompt treats as leaving
            // the language unchanged.
            status = config.HsConfiguration_GetVoicePromptLanguage(ref voicePromptLanguage);
            if (status == UsbCfgApiStatusType.API_STATUS_OK)
            {
                settings.AudioPrompt.VoicePromptLanguage = voicePromptLanguage;
                isDataFoundFromAudioPrompt = true;
                logger.Debug($"Success, voice prompt language found, identifier=\"{voicePromptLanguage}\"");
            }
            else if (status == UsbCfgApiStatusType.API_VP_LANGUAGE_NOT_SUPPORTED)
            {
                // Some devices might not support "Audio prompt language" (because of missing VOICEPROMPT.AOW file),
                // in which case settings.AudioPrompt.VoicePromptLanguage remains null.
                settings.AudioPrompt.VoicePromptLanguage = null;
                logger.Debug($"Voice prompt language not supported, status={status}");
            }
            else
            {
                settings.AudioPrompt.VoicePromptLanguage = null;
                logger.Error($"Not possible to get voice prompt language, status={status}");
            }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.CALL_LED);
            // LED values 0 to 7 map straight onto LedColorsType; both LED settings feed the single
            // wired-headset flag that keeps LEDSettings.
            if (value < 0x8) { settings.LEDSettings.WiredHSLED.CallLED = (LedColorsType)value; isDataFoundFromWiredHeadset = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.MUTE_LED);
            if (value < 0x8) { settings.LEDSettings.WiredHSLED.MuteLED = (LedColorsType)value; isDataFoundFromWiredHeadset = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.BT_ENABLED);
            // Bluetooth and answer on undock are on/off values counted toward General.
            if (value < 0x2) { settings.General.Bluetooth = Convert.ToBoolean(value); isDataFoundFromGeneralSettings = true; }

            value = config.HsConfiguration_GetSetting(UsbCfgApiSettingsType.ANSWER_ON_UNDOCK);
            if (value < 0x2) { settings.General.answerOnUndock = Convert.ToBoolean(value); isDataFoundFromGeneralSettings = true; }

            // Groups without any found value are dropped here, so callers must expect null groups;
            // a result with all three null is rejected by UpdateSettings with the
            // invalid-parameter exception.
            settings.General = (isDataFoundFromGeneralSettings) ? settings.General : null;
            settings.AudioPrompt = (isDataFoundFromAudioPrompt) ? settings.AudioPrompt : null;
            settings.LEDSettings = (isDataFoundFromWiredHeadset) ? settings.LEDSettings : null;

            // Log exit with return value
            logger.Trace("Leave function");
            return settings;
        }

        /// <summary>
        /// Send new settings to given device
        /// </summary>
        /// <param name="deviceId">Identifies wanted device (<see cref="Device"/>)</param>
        /// <param name="settings">All settings as an object of <see cref="DeviceSettings"/> (only changed values will be updated to device)</param>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public DeviceSettings UpdateSettings(DeviceID deviceId, DeviceSettings settings)
        {
            // Applies the non-null parts of settings to the device and returns the same object,
            // with SliderPosition possibly filled in from the phone-name lookup. Null groups and
            // null values are skipped, so a partial object can be sent; the first failing write
            // throws and leaves the later steps undone, including SendConfigToDevice.
            logger.Debug("Entered the function; DeviceId={0}", deviceId);

            // At least one group must be present; a null object or all three groups null is
            // rejected before the busy check and before any device access.
            if (settings == null || (settings.General == null && settings.AudioPrompt == null && settings.LEDSettings == null))
            {
                throw new DeviceDataProviderException("Invalid SETTINGS parameter!");
            }

            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            //Instead of calling HsConfiguration_GetSetting one by one, get config from device and respective getters.
            GetConfigFromDevice(deviceId);
            // The configuration, EHS info and language ids are fetched before any setter runs, so
            // a failure here throws before anything is changed.
            GetEhsInfo(deviceId);
            GetLanguageIdsFromDevice(deviceId);

            // The first two calls both read settings.General and both return at once when it is
            // null; each value passes through SetSetting, which skips nulls.
            SetGeneralSettings(deviceId, settings);
            SetAudioSettings(deviceId, settings);
            SetAudioPrompt(deviceId, settings);
            SetLEDSettings(deviceId, settings);

            // SendConfigToDevice runs once after all setters; the EHS step runs last because it
            // needs the phone name and writes the found slider position back into settings.
            SendConfigToDevice(deviceId);
            SendXmlConfigToDevice(deviceId, settings);

            // Log exit with return value
            logger.Trace("Leave function");
            return settings;
        }

        /// <summary>
        /// Writes the non-audio general values; every call goes through SetSetting, which ignores
        /// null values and throws on the first non-OK status, leaving the rest unwritten.
        /// </summary>
        private void SetGeneralSettings(DeviceID deviceId, DeviceSettings settings)
        {
            if (settings.General == null) { return; }

            SetSetting(deviceId, UsbCfgApiSettingsType.AUTO_MUTE, settings.General.AutoMute);
            SetSetting(deviceId, UsbCfgApiSettingsType.POWER_MODE, settings.General.PowerMode);
            SetSetting(deviceId, UsbCfgApiSettingsType.BASE_TIME_FORMAT, settings.General.BaseTimeFormat);
            SetSetting(deviceId, UsbCfgApiSettingsType.AUTO_ANSWER, settings.General.AutoAnswer);
            SetSetting(deviceId, UsbCfgApiSettingsType.SECONDARY_DEREGISTER_AT_HOOK_ON, settings.General.SecondaryDeregisterAtHookon);
            SetSetting(deviceId, UsbCfgApiSettingsType.MY_SIDE_TONE_LEVEL, settings.General.PowerLevelsFP);
            SetSetting(deviceId, UsbCfgApiSettingsType.ACTIVE_AUDIO_DEVICE, settings.General.ActiveAudioDevice);
            SetSetting(deviceId, UsbCfgApiSettingsType.ANNOUNCE_NEW_CONFERENCE_MEMBER, settings.General.AnnounceNewConferenceMember);
            SetSetting(deviceId, UsbCfgApiSettingsType.AUDIO_FEEDBACK, settings.General.AudioFeedback);
            SetSetting(deviceId, UsbCfgApiSettingsType.INCOMING_CALL_PRIORITY_ACTIVATED, settings.General.IncomingCallPriority);
            SetSetting(deviceId, UsbCfgApiSettingsType.WEB_APP_SUPPORT_ENABLED, settings.General.WebAppSupport);
            SetSetting(deviceId, UsbCfgApiSettingsType.HEADSET_RADIO_LINK, settings.General.HeadsetRadioLink);
            SetSetting(deviceId, UsbCfgApiSettingsType.BT_ENABLED, settings.General.Bluetooth);
            SetSetting(deviceId, UsbCfgApiSettingsType.ANSWER_ON_UNDOCK, settings.General.answerOnUndock);
        }

        /// <summary>
        /// Writes ANC, noise reduction, silent mode, equalizer, base ring, tone volume and mic gain
        /// values from settings.General, then the headset melody and volume from EHSSettings when
        /// that block is present.
        /// </summary>
        private void SetAudioSettings(DeviceID deviceId, DeviceSettings settings)
        {
            if (settings.General == null) { return; }

            SetSetting(deviceId, UsbCfgApiSettingsType.ANC_ENABLED, settings.General.ANC);
            SetSetting(deviceId, UsbCfgApiSettingsType.ANC_ON_MODE, settings.General.AncOnSettings);
            SetSetting(deviceId, UsbCfgApiSettingsType.NOISE_REDUCTION, settings.General.NoiseReduction);
            SetSetting(deviceId, UsbCfgApiSettingsType.SILENT_MODE_ENABLED, settings.General.SilentCharging);
            SetSetting(deviceId, UsbCfgApiSettingsType.EQUALIZER_CONFIGURATION, settings.General.Equalizer);
            SetSetting(deviceId, UsbCfgApiSettingsType.BASE_INCOMING_MELODY, settings.General.RingToneBase);
            SetSetting(deviceId, UsbCfgApiSettingsType.TONE_VOLUME, settings.General.ToneVolume);
            // Volumes are 1-based in the public model and 0-based on the device, mirroring the +1
            // in GetSettings: RingerVolumeBase 4 is written as 3.
            SetSetting(deviceId, UsbCfgApiSettingsType.BASE_INCOMING_VOLUME, (settings.General.RingerVolumeBase - 1));
            SetSetting(deviceId, UsbCfgApiSettingsType.SILENT_MODE_ACTIVATED, settings.General.SilentMode);
            SetSetting(deviceId, UsbCfgApiSettingsType.MIC_CODEC_GAIN_OFFSET, settings.General.MicCodecGainOffset);

            // A missing EHS block skips only the two headset values; the base values above have
            // already been written.
            if (settings.General.EHSSettings == null) { return; }

            SetSetting(deviceId, UsbCfgApiSettingsType.MY_MELODY, settings.General.EHSSettings.RingToneHeadset);
            SetSetting(deviceId, UsbCfgApiSettingsType.MY_MELODY_VOLUME, (settings.General.EHSSettings.RingerVolumeHeadset - 1));
        }

        /// <summary>
        /// Writes the four voice prompt switches and the prompt level, then sets the voice prompt
        /// language only when one is given; a language the library refuses throws through
        /// ThrowConfigException with the returned status.
        /// </summary>
        private void SetAudioPrompt(DeviceID deviceId, DeviceSettings settings)
        {
            if (settings.AudioPrompt == null) { return; }

            SetSetting(deviceId, UsbCfgApiSettingsType.VP_HS_SUBSCRIBED, settings.AudioPrompt.HeadsetSubscribedVoicePrompt);
            SetSetting(deviceId, UsbCfgApiSettingsType.VP_REGISTERING, settings.AudioPrompt.RegisteringVoicePrompt);
            SetSetting(deviceId, UsbCfgApiSettingsType.VP_MUTE_DEACTIVATED, settings.AudioPrompt.MuteDeactivatedVoicePrompt);
            SetSetting(deviceId, UsbCfgApiSettingsType.VP_COVERAGE_WARNING, settings.AudioPrompt.CoverageWarningVoicePrompt);
            SetSetting(deviceId, UsbCfgApiSettingsType.VP_AUDIO_PROMPT_LEVEL, settings.AudioPrompt.AudioPromptLevel);

            // A null language leaves the device language unchanged, which matches GetSettings
            // returning null when the language can't be read.
            if (!settings.AudioPrompt.VoicePromptLanguage.HasValue) { return; }

            HsConfiguration config = GetDeviceContext(deviceId).config;
            UsbCfgApiStatusType status;
            status = config.HsConfiguration_SetVoicePromptLanguage(settings.AudioPrompt.VoicePromptLanguage);
            if (status == UsbCfgApiStatusType.API_STATUS_OK)
            {
                logger.Debug($"Success, voice prompt language set in EEprom, identifier=\"{settings.AudioPrompt.VoicePromptLanguage}\"");
            }
            else
            {
                string developerMessage = string.Format(Properties.Resources.NotPossibleToSetVoicePromptLanguage, settings.AudioPrompt.VoicePromptLanguage, status);
                ThrowConfigException(
                    statusCode: status,
                    developerMessage: developerMessage);
            }
        }

        /// <summary>
        /// Returns when either LEDSettings or its WiredHSLED is null; the null-conditional covers
        /// both in one test.
        /// </summary>
        private void SetLEDSettings(DeviceID deviceId, DeviceSettings settings)
        {
            if (settings.LEDSettings?.WiredHSLED == null) { return; }

            SetSetting(deviceId, UsbCfgApiSettingsType.CALL_LED, settings.LEDSettings.WiredHSLED.CallLED);
            SetSetting(deviceId, UsbCfgApiSettingsType.MUTE_LED, settings.LEDSettings.WiredHSLED.MuteLED);
        }

        /// <summary>
        /// Clear registered bases/devices in headset.
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public void ClearRegistrations(DeviceID deviceId)
        {
            // Sends the clear-registrations command through the device's configuration object
            // after the busy check and context lookup; any status other than OK is mapped by
            // ThrowConfigException, so API_NO_RESPONSE for example becomes
            // ERROR_DEVICE_NOT_RESPONDING.
            logger.Debug("Entered the function; DeviceId={0}", deviceId);

            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            HsConfiguration config = GetDeviceContext(deviceId).config;
            UsbCfgApiStatusType status;

            status = config.HsConfiguration_ClearRegistrations();

            if (status != UsbCfgApiStatusType.API_STATUS_OK)
            {
                string developerMessage = string.Format(
                    Properties.Resources.HsConfiguration_ClearRegistrationsOfDeviceWithSerialKeyFailedWith, deviceId.SerialNumber, status);
                ThrowConfigException(statusCode: status, developerMessage: developerMessage);
            }

            // Log exit with return value
            logger.Trace("Leave function");
        }

        /// <summary>
        /// Perform factory reset for headset.
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public void FactoryReset(DeviceID deviceId)
        {
            // Log entry with parameters
            logger.Debug("Entered the function; DeviceId={0}", deviceId);

            // Same pattern as ClearRegistrations: busy check, context lookup, one configuration
            // command and status-to-exception mapping; the context and its ping timer are left as
            // they are after the reset.
            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            HsConfiguration config = GetDeviceContext(deviceId).config;
            UsbCfgApiStatusType status;

            status = config.HsConfiguration_FactoryReset();
            if (status != UsbCfgApiStatusType.API_STATUS_OK)
            {
                string developerMessage = string.Format(
                    Properties.Resources.HsConfiguration_FactoryResetOfDeviceWithSerialKeyFailedWith, deviceId.SerialNumber, status);
                ThrowConfigException(statusCode: status, developerMessage: developerMessage);
            }

            // Log exit with return value
            logger.Trace("Leave function");
        }

        /// <summary>
        /// Restart device
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public void Restart(DeviceID deviceId)
        {
            // Log entry with parameters
            logger.Debug("Entered the function; DeviceId={0}", deviceId);

            // Sends the restart command and maps a non-OK status; the context stays registered
            // here, and any removal and re-insertion of the device is handled by the HID
            // callbacks.
            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            HsConfiguration config = GetDeviceContext(deviceId).config;
            UsbCfgApiStatusType status;

            status = config.HsConfiguration_RestartDevice();
            if (status != UsbCfgApiStatusType.API_STATUS_OK)
            {
                string developerMessage = string.Format(
                    Properties.Resources.HsConfiguration_RestartDeviceOfDeviceWithSerialKeyFailedWith, deviceId.SerialNumber, status);
                ThrowConfigException(statusCode: status, developerMessage: developerMessage);
            }

            // Log exit with return value
            logger.Trace("Leave function");
        }

        /// <summary>
        /// Start updating firmware of device
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <param name="fwuFilePath">Path for firmware file</param>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public void StartFirmwareUpdate(DeviceID deviceId, string fwuFilePath)
        {
            // Prepares and launches a firmware update: selects the device in the update library,
            // pauses its ping timer, clears earlier file paths, stages the file in a private temp
            // directory, registers it, records its file info and starts the update. Failure paths
            // after the pause restart pinging and throw; on success the callback handler is marked
            // enabled, which makes IsFWUEnabled refuse other operations on this device until the
            // update is stopped or completed.
            logger.Info($"Starting Firmware update: DeviceId={deviceId}, fwuFilePath={fwuFilePath}");

            try
            {
                lock (fwuApiLock)
                {
                    // May rebuild the library session when no device or a different device was
                    // selected last; the DeviceDataProviderException it or GetDeviceContext can
                    // throw passes through the first catch unchanged.
                    SelectFWUDevice(deviceId);
                    var context = GetDeviceContext(deviceId);
                    if (context.pingTimer != null)
                    {
                        // Stop device pinging
                        context.pingTimer.Stop();
                    }
                    // Stops any update still running and drops all previously added paths, so only
                    // the file added below is used.
                    HsFirmwareUpdate.StopUpdate();
                    HsFirmwareUpdate.RemoveAllPaths();

                    // get information from firmware update file
                    firmwareFileInfo = null;

                    // Tracks whether fwuFilePath still points at the caller's file; a stripped
                    // copy already sits in a private temp directory and needs no second copy.
                    var isOriginalFile = true;
                    // Only devices whose type string starts with "72" have the file header
                    // checked; for them a file reporting device id 0xD9AFFFF is replaced by a copy
                    // without its leading part, while every other file goes through the plain copy
                    // below.
                    if (_hsFirmwareUpdate.SelectedFwuDevice.DevType.StartsWith("72"))
                    {
                        uint deviceID;
                        StringBuilder deviceType = new StringBuilder();
                        StringBuilder displayVersion = new StringBuilder();
                        byte[] displayBuildInfo = null;
                        HsFirmwareUpdate.GetFileInfo(fwuFilePath, out deviceID, deviceType, displayVersion, out displayBuildInfo);

                        // The same id appears as the string "0D9AFFFF" in GetFirmwareUpdateStatus,
                        // because GetFirmwareInfo formats it with eight hex digits.
                        if (deviceID == 0xD9AFFFF)
                        {
                            // If OTA file create a new file based on custom offset
                            fwuFilePath = CreateFwuFileWithoutOtaHeader(fwuFilePath);
                            isOriginalFile = false;
                        }
                    }

                    // Copying into a fresh GUID-named temp directory means the later
                    // Directory.Delete calls on the file's parent folder remove only this private
                    // copy, never the caller's folder.
                    if (isOriginalFile)
                    {
                        // Make temp file location from selected Fwu input file
                        string sTempFwuFilePath = MakeTempFwuFileName(fwuFilePath);

                        // Copy selected Fwu input file to temp location
                        File.Copy(fwuFilePath, sTempFwuFilePath, true);

                        // Use temp Fwu input file for add
                        fwuFilePath = sTempFwuFilePath;
                    }


                    // add file
                    if (!HsFirmwareUpdate.AddPath(fwuFilePath, true, true))
                    {
                        string userMessage = string.Format(Properties.Resources.AddingPathToFirmwareFileFailed, fwuFilePath);
                        string developerMessage = string.Format(Properties.Resources.HsFirmwareUpdateAddPathFailed, fwuFilePath);
                        logger.Error(developerMessage);
                        // By this point fwuFilePath always lies inside a directory made by
                        // MakeTempFwuFileName, so deleting its parent removes just the staged
                        // copy.
                        Directory.Delete(Path.GetDirectoryName(fwuFilePath), true);
                        if (context.pingTimer != null)
                        {
                            // Start device pinging
                            context.pingTimer.Start();
                        }
                        // Pinging resumes before the throw because the update never began; the
                        // same is done when StartUpdate fails below.
                        throw new DeviceDataProviderException(userMessage, developerMessage,
                            ErrorType.ERROR_FWU_PATH_ADD, fwuFilePath);
                    }

                    // prepare firmware update file details
                    firmwareFileInfo = GetFirmwareInfo(fwuFilePath);

                    // start firmware update
                    if (!HsFirmwareUpdate.StartUpdate())
                    {
                        // On this path firmwareFileInfo keeps the info of the file just added,
                        // while the staged copy itself is removed.
                        logger.Error("HsFirmwareUpdate.StartUpdate() failed.");
                        Directory.Delete(Path.GetDirectoryName(fwuFilePath), true);
                        if (context.pingTimer != null)
                        {
                            // Start device pinging
                            context.pingTimer.Start();
                        }
                        throw new DeviceDataProviderException(Properties.Resources.FirmwareUpdateCouldNotBeStarted,
                            Properties.Resources.HsFirmwareUpdateStartUpdateFailed, ErrorType.ERROR_FWU_START);
                    }
                    // FWU has been started
                    _callbackHandler.SetFwuEnabled(true);
                    // The staged path is kept so StopFirmwareUpdate and CompleteFirmwareUpdate can
                    // delete its temp directory; together with the enabled flag it marks the
                    // update as running.
                    _callbackHandler.fwuFilePath = fwuFilePath;
                }
            }
            catch (DeviceDataProviderException)
            {
                // Exceptions already shaped as DeviceDataProviderException, including the ones
                // thrown above after pinging was restarted, pass through unchanged.
                throw;
            }
            catch (Exception e)
            {
                // The device is pinged again, as on the other failure paths.
                if (connectedDevices.TryGetValue(deviceId, out var context))
                    context.pingTimer?.Start();
                // Any other exception, such as an IO error while copying or stripping the file,
                // becomes ERROR_FWU_START with the original message as developer text.
                throw new DeviceDataProviderException(Properties.Resources.FirmwareUpdateCouldNotBeStarted,
                    e.Message, ErrorType.ERROR_FWU_START);
            }

            // Log exit with return value
            logger.Trace("Leave function");
        }

        /// <summary>
        /// Stop updating firmware of device
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public void StopFirmwareUpdate(DeviceID deviceId)
        {
            // Log entry with parameters
            logger.Info($"Stopping Firmware update: DeviceId={deviceId}");

            // Under the update lock, stops the running update, clears the enabled flag, deletes
            // the staged file's temp directory, drops paths and file info, and resumes pinging.
            // Any exception inside, including the one thrown when StopUpdate reports failure, is
            // replaced by the catch below with an ERROR_FWU_STOP exception saying it can't be
            // stopped right now.
            lock (fwuApiLock)
            {
                try
                {
                    // Selecting first keeps the library session on this device; if another device
                    // was selected last, the session is rebuilt before StopUpdate runs.
                    SelectFWUDevice(deviceId);
                    var context = GetDeviceContext(deviceId);
                    if (!HsFirmwareUpdate.StopUpdate())
                    {
                        logger.Error("HsFirmwareUpdate.StopUpdate() failed.");
                        if (context.pingTimer != null)
                        {
                            // Start device pinging
                            context.pingTimer.Start();
                        }
                        throw new DeviceDataProviderException(Properties.Resources.FirmwareUpdateCouldNotBeStopped,
                            Properties.Resources.HsFirmwareUpdateStopUpdateFailed,
                            ErrorType.ERROR_FWU_STOP);
                    }
                    // The flag is cleared before the file cleanup, so IsFWUEnabled already lets
                    // normal commands through even if the cleanup below then throws.
                    _callbackHandler.SetFwuEnabled(false);
                    // delete fwu dir & files
                    var dirName = Path.GetDirectoryName(_callbackHandler.fwuFilePath);
                    // If no path was stored, GetDirectoryName returns null and
                    // Directory.Exists(null) is false, so nothing is deleted and no exception is
                    // raised.
                    if (Directory.Exists(dirName))
                        Directory.Delete(dirName, true);
                    _callbackHandler.fwuFilePath = null;
                    HsFirmwareUpdate.RemoveAllPaths();

                    // reset firmware update file information
                    firmwareFileInfo = null;
                    if (context.pingTimer != null)
                    {
                        // Start device pinging
                        context.pingTimer.Start();
                    }

                }
                catch
                {
                    throw new DeviceDataProviderException(Properties.Resources.FirmwareUpdateCouldNotBeStoppedRightNow,
                        Properties.Resources.HsFirmwareUpdateStopUpdateFailed, ErrorType.ERROR_FWU_STOP);
                }
            }

            // Log exit with return value
            logger.Trace("Leave function");
        }

        /// <summary>
        /// Release firmware update resources after update either has been stopped or it has finished successfully.
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        public void CompleteFirmwareUpdate(DeviceID deviceId)
        {
            // Log entry with parameters
            logger.Info($"Releasing Firmware update: deviceId={deviceId}");

            // Does work only while the callback handler reports an update enabled; after
            // StopFirmwareUpdate has cleared the flag this call does nothing. Otherwise it stops
            // and destroys the library session, resets lastFWUDeviceId so the next SelectFWUDevice
            // builds a new session, and removes the staged file, paths and file info. The ping
            // timer isn't touched here.
            lock (fwuApiLock)
            {
                if (_callbackHandler.IsFwuEnabled())
                {
                    HsFirmwareUpdate.StopUpdate();
                    HsFirmwareUpdate.Destructor();
                    // With a default DeviceID stored, the next SelectFWUDevice for a real device
                    // sees a different id and constructs a fresh session.
                    lastFWUDeviceId = new DeviceID();
                    _callbackHandler.SetFwuEnabled(false);
                    var dirName = Path.GetDirectoryName(_callbackHandler.fwuFilePath);
                    // Same existence check as in StopFirmwareUpdate, so a missing directory or
                    // null path is skipped.
                    if (Directory.Exists(dirName))
                        Directory.Delete(dirName, true);
                    _callbackHandler.fwuFilePath = null;
                    HsFirmwareUpdate.RemoveAllPaths();
                    firmwareFileInfo = null;
                }
            }
            // Log exit with return value
            logger.Trace("Leave function");
        }

        /// <summary>
        /// Get update status
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <returns>State (<see cref="FirmwareUpdateState"/>) and Percentage</returns>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public FirmwareUpdateStatus GetFirmwareUpdateStatus(DeviceID deviceId)
        {
            // Turns the callback handler's latest raw status into a FirmwareUpdateState and an
            // overall percentage. It first picks a library state and raw percentage from the base
            // (FP) or headset (PP) fields, then maps that state onto fixed percent bands, and for
            // a file with id "0D9AFFFF" folds the base into the lower half and the headset into
            // the upper half. Error states stop the update, resume pinging and throw
            // ERROR_FWU_STATUS.
            logger.Debug($"Firmware update status: DeviceId={deviceId}");
            lock (fwuApiLock)
            {
                // Selecting here keeps the library session on the queried device; asking about
                // another device in the middle of an update rebuilds the session.
                SelectFWUDevice(deviceId);
                var fwStatus = _callbackHandler.GetFwuStatusInfo();
                FirmwareUpdateStatus info = new FirmwareUpdateStatus();
                // Starts as Unexpected, which the default case of the switch lets through without
                // throwing, leaving info with its default state and percent.
                FwuDeviceUpdateProgressAndStatus updateState =
                    FwuDeviceUpdateProgressAndStatus.Unexpected;
                // Stays at this value when no stage reports a percentage. Only the Preload, Erase,
                // Send and Verify cases feed it through ScalePercentage.
                int percentValue = -200; //init with an unexpected value
                // 0 means the base (FP) part is reported, 1 the headset (PP) part; only the
                // combined-file branch below ever sets it to 1.
                int deviceNr = 0;

                if (fwStatus != null)
                {
                    // Combined base-and-headset file: the headset fields are checked first, so
                    // once the headset reports progress or any state other than up to date it
                    // takes precedence over the base.
                    if (firmwareFileInfo != null && firmwareFileInfo.deviceId == "0D9AFFFF")
                    { //fwStatus immediately cleared during updating
                        if (fwStatus.progressPP.HasValue && (fwStatus.statusPP == FwuDeviceStatusType.DS_UPDATE_IN_PROGRESS || fwStatus.statusPP == FwuDeviceStatusType.DS_UPDATE_PENDING))
                        { //Headset ongoing FW update with progress
                            updateState = HsFirmwareUpdate.GetDeviceUpdateProgressAndStatus(fwStatus.progressPP.Value);
                            percentValue = (int)fwStatus.percentagePP;
                            deviceNr = 1;
                        }
                        else if (fwStatus.statusPP != null && fwStatus.statusPP != FwuDeviceStatusType.DS_UP_TO_DATE)
                        { //Headset ongoing FW update but no progress
                            updateState = HsFirmwareUpdate.GetDeviceUpdateProgressAndStatus(fwStatus.statusPP.Value);
                            deviceNr = 1;
                        }
                        else if (fwStatus.statusFP != null && fwStatus.statusFP != FwuDeviceStatusType.DS_UPDATE_PENDING && fwStatus.progressFP == FwuDeviceProgressType.PS_VERIFYING && fwStatus.percentageFP < 100)
                        { //Base update complete, Headset update not done yet
                            updateState = FwuDeviceUpdateProgressAndStatus.Restarting;
                            deviceNr = 1; //Needed in order to bypass the normal percentageValue handling in the end (same as headset update).
                        }
                        else if (fwStatus.progressFP.HasValue && (fwStatus.statusFP == FwuDeviceStatusType.DS_UPDATE_PENDING || fwStatus.statusFP == FwuDeviceStatusType.DS_UPDATE_IN_PROGRESS))
                        {
                            // Base still updating: its progress stage and raw percentage are used
                            // and deviceNr stays 0.
                            updateState = HsFirmwareUpdate.GetDeviceUpdateProgressAndStatus(fwStatus.progressFP.Value);
                            percentValue = (int)fwStatus.percentageFP;
                        }
                        else if (fwStatus.statusFP.HasValue)
                            updateState = HsFirmwareUpdate.GetDeviceUpdateProgressAndStatus(fwStatus.statusFP.Value);
                    }
                    else
                    {
                        // Any other file: only the base fields are considered, and deviceNr stays
                        // 0.
                        if (fwStatus.progressFP.HasValue && (fwStatus.statusFP == FwuDeviceStatusType.DS_UPDATE_PENDING || fwStatus.statusFP == FwuDeviceStatusType.DS_UPDATE_IN_PROGRESS))
                        {
                            updateState = HsFirmwareUpdate.GetDeviceUpdateProgressAndStatus(fwStatus.progressFP.Value);
                            percentValue = (int)fwStatus.percentageFP;
                        }
                        else if (fwStatus.statusFP != null && fwStatus.statusFP != FwuDeviceStatusType.DS_UPDATE_PENDING && fwStatus.progressFP == FwuDeviceProgressType.PS_VERIFYING && fwStatus.percentageFP < 100)
                        { //Base update finished, updating headset
                            updateState = FwuDeviceUpdateProgressAndStatus.Restarting;
                        }
                        else if (fwStatus.statusFP.HasValue)
                            updateState = HsFirmwareUpdate.GetDeviceUpdateProgressAndStatus(fwStatus.statusFP.Value);
                    }
                }
                else
                {
                    // No status info at all is treated as a timeout, which the default case
                    // reports as an error after stopping the update.
                    updateState = FwuDeviceUpdateProgressAndStatus.TimeoutError;
                }

                logger.Trace($"status={updateState}, percentValue={percentValue}, deviceNr={deviceNr}");

                // Each state gets a fixed band of the overall percentage: pending 3, checking 4 to
                // 11, erasing 12 to 25, writing 26 to 75, verifying 76 to 97, restarting 98, up to
                // date 100. Example: Writing at raw 50 gives 26 + 50*49/100 = 26 + 24 = 50.
                switch (updateState)
                {
                    case FwuDeviceUpdateProgressAndStatus.Unknown:
                        info.state = FirmwareUpdateState.Unknown;
                        info.percent = 0;
                        break;
                    case FwuDeviceUpdateProgressAndStatus.UpdatePending:
                        info.state = FirmwareUpdateState.UpdatePending;
                        info.percent = 3;
                        break;
                    case FwuDeviceUpdateProgressAndStatus.Checking:
                        info.state = FirmwareUpdateState.Checking;
                        info.percent = ScalePercentage(percentValue, 4, 11);
                        break;
                    case FwuDeviceUpdateProgressAndStatus.Erasing:
                        info.state = FirmwareUpdateState.Erasing;
                        info.percent = ScalePercentage(percentValue, 12, 25);
                        break;
                    case FwuDeviceUpdateProgressAndStatus.Writing:
                        info.state = FirmwareUpdateState.Writing;
                        info.percent = ScalePercentage(percentValue, 26, 75);
                        break;
                    case FwuDeviceUpdateProgressAndStatus.Verifying:
                        // For the combined file, headset verification at 100 or more means only
                        // the base restart remains, so 98 is shown instead of a verifying band.
                        if (firmwareFileInfo != null && firmwareFileInfo.deviceId == "0D9AFFFF" && deviceNr == 1 && percentValue >= 100)
                        { // last verifying step of combined update is base restart after base and headset is updated
                            info.state = FirmwareUpdateState.DeviceRestarting;
                            info.percent = 98;
                        }
                        else
                        {
                            info.state = FirmwareUpdateState.Verifying;
                            info.percent = ScalePercentage(percentValue, 76, 97);
                        }
                        break;
                    case FwuDeviceUpdateProgressAndStatus.Restarting:
                        info.state = FirmwareUpdateState.DeviceRestarting;
                        info.percent = 98;
                        break;
                    case FwuDeviceUpdateProgressAndStatus.UpToDate:
                        info.state = FirmwareUpdateState.UpToDate;
                        info.percent = 100;
                        break;
                    default:
                        // Every state not listed above except Unexpected is an error: the update
                        // is stopped, pinging resumes and ERROR_FWU_STATUS carries the localized
                        // error text as its extra value.
                        if (updateState != FwuDeviceUpdateProgressAndStatus.Unexpected)
                        {
                            string updateStatus = GetUpdateProgressErrorString(updateState);
                            // stop update
                            string errorMessage =
                                string.Format(
                                    Properties.Resources
                                        .StatusReceivedFromTheFirmwareUpdateComponentIs,
                                    updateStatus);
                            // A failed StopUpdate is only logged, so the error status still
                            // reaches the caller.
                            if (!HsFirmwareUpdate.StopUpdate())
                            {
                                logger.Error("HsFirmwareUpdate.StopUpdate() failed.");
                            }

                            // The context lookup fails if the device was removed meanwhile; that
                            // is logged as a warning and the status exception is still thrown.
                            try
                            {
                                var context = GetDeviceContext(deviceId);
                                if (context.pingTimer != null)
                                {
                                // Start device pinging
                                context.pingTimer.Start();
                                }

                            }
                            catch (Exception ex)
                            {
                                logger.Warn(ex);
                            }

                            throw new DeviceDataProviderException(errorMessage, errorMessage,
                                ErrorType.ERROR_FWU_STATUS,
                                updateStatus);
                        }
                        break;
                }
                // Combined-file scaling with integer division: base values are halved and headset
                // values moved into the upper half. Headset writing at 50 gives 50 + 50/2 = 75,
                // base pending gives 3/2 = 1, and headset restarting gives 50 + 98/2 = 99.
                if (firmwareFileInfo != null && firmwareFileInfo.deviceId == "0D9AFFFF")
                { //Special handling for combined Base and Headset update
                    if (deviceNr == 0)
                    { //Base portion of update
                        info.percent = info.percent / 2;
                    }
                    else if (deviceNr == 1)
                    { //Headset portion of update
                        info.percent = 50 + (info.percent / 2);
                    }
                }
                logger.Trace($"Leave function");
                return info;
            }
        }

        /// <summary>
        /// Maps the library's error states to localized texts for the ERROR_FWU_STATUS exception;
        /// any other state gets the undefined-error text.
        /// </summary>
        private static string GetUpdateProgressErrorString(FwuDeviceUpdateProgressAndStatus errorStatus)
        {
            switch (errorStatus)
            {
                case FwuDeviceUpdateProgressAndStatus.NoFilesFound:
                    return Properties.Resources.FirmwareUpdateProgressErrorNoFilesFound;
                case FwuDeviceUpdateProgressAndStatus.NoFilesMatching:
                    return Properties.Resources.FirmwareUpdateProgressErrorNoFilesMatching;
                case FwuDeviceUpdateProgressAndStatus.NoResponse:
                    return Properties.Resources.FirmwareUpdateProgressErrorNoResponse;
                case FwuDeviceUpdateProgressAndStatus.NoCapability:
                    return Properties.Resources.FirmwareUpdateProgressErrorNoCapability;
                case FwuDeviceUpdateProgressAndStatus.Blocked:
                    return Properties.Resources.FirmwareUpdateProgressErrorBlocked;
                case FwuDeviceUpdateProgressAndStatus.ConfigurationError:
                    return Properties.Resources.FirmwareUpdateProgressErrorConfigurationError;
                case FwuDeviceUpdateProgressAndStatus.VerificationError:
                    return Properties.Resources.FirmwareUpdateProgressErrorVerificationError;
                case FwuDeviceUpdateProgressAndStatus.TimeoutError:
                    return Properties.Resources.FirmwareUpdateProgressErrorTimeout;
                default:
                    return Properties.Resources.FirmwareUpdateProgressErrorUndefined;
            }
        }

        /// <summary>
        /// Maps a 0 to 100 value linearly onto the range from minimum to maximum with integer
        /// division, so results round down. Example: 50 into 12 to 25 gives 12 + 50*13/100 = 12 + 6
        /// = 18, and 100 gives exactly the maximum. Values outside 0 to 100 are not clamped.
        /// </summary>
        private int ScalePercentage(int percentageValue, int minimumThreshold, int maximumThreshold)
        {
            int range = maximumThreshold - minimumThreshold;
            // Multiplying before dividing keeps the step: 50*13 = 650, then /100 = 6, whereas
            // 13/100 first would always give 0.
            return minimumThreshold + percentageValue * range / 100;
        }

        /// <summary>
        /// Get build info of firmware update file
        /// </summary>
        /// <param name="fwuFilePath">Path for firmware file</param>
        /// <returns>Build information in <see cref="FirmwareInfo"/></returns>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public FirmwareInfo GetFirmwareInfo(string fwuFilePath)
        {
            // Reads a firmware file's device id, model name and build time through the update
            // library under the update lock. When the id is 0xD9AFFFF the model name is re-read
            // from a copy of the file without its leading part, which is deleted afterwards, while
            // buildTime keeps the value read from the original file.
            logger.Debug($"fwuFilePath={fwuFilePath}");

            lock (fwuApiLock)
            {
                FirmwareInfo info = new FirmwareInfo();
                uint deviceId;
                StringBuilder deviceType = new StringBuilder(100);
                StringBuilder displayVersion = new StringBuilder(100);
                byte[] displayBuildInfo;
                // If GetFileInfo fails, buildTime is empty but deviceId and modelName are still
                // taken from whatever the out and builder arguments hold.
                if (HsFirmwareUpdate.GetFileInfo(fwuFilePath, out deviceId, deviceType, displayVersion,
                    out displayBuildInfo))
                {
                    // The build time text is produced by HsCommunication from the raw build bytes
                    // returned with the file info.
                    info.buildTime = HsCommunication.FirmwareBuilddateString(displayBuildInfo);
                }
                else
                {
                    info.buildTime = String.Empty;
                }
                // X8 pads to eight uppercase hex digits, so 0xD9AFFFF becomes "0D9AFFFF", the
                // string GetFirmwareUpdateStatus compares against.
                info.deviceId = deviceId.ToString("X8");
                info.modelName = deviceType.ToString();
                if (deviceId == 0xD9AFFFF) { //OTA-file, handle as regular FW-file
                    // The stripped copy is made in its own temp directory just to read the model
                    // name from the inner file.
                    fwuFilePath = CreateFwuFileWithoutOtaHeader(fwuFilePath);
                    HsFirmwareUpdate.GetFileInfo(fwuFilePath, out deviceId, deviceType, displayVersion,
                    out displayBuildInfo);
                    info.modelName = deviceType.ToString();
                    // Only the stripped copy is deleted; the caller's file is left as it was.
                    File.Delete(fwuFilePath);
                }
                // Log exit with return value
                logger.Trace("Leave function");
                return info;
            }
        }

        /// <summary>
        /// Create a Fwu file with OTA header removed
        /// </summary>
        /// <param name="path">path to input Fwu file</param>
        /// <returns>path to Fwu file with OTA header removed</returns>
        private static string CreateFwuFileWithoutOtaHeader(string path)
        {
            // Copies everything from byte offset 0x3078 to the end of the source into a new file
            // of the same name in a fresh temp directory and returns the new path; the source is
            // only read. A source shorter than the offset yields an empty file, since reading a
            // FileStream positioned past its end returns no bytes.
            using (FileStream srcStr = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                // path is reused for the destination; the source stream is already open, so the
                // original path isn't needed again.
                path = MakeTempFwuFileName(path);
                using (FileStream newFile = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    const int frontOffset = 0x3078;
                    srcStr.Seek(frontOffset, SeekOrigin.Begin);
                    srcStr.CopyTo(newFile);
                }
            }
            return path;
        }
        private static string MakeTempFwuFileName(string sourcePath)
        {
            // A new GUID per call gives every staged file its own directory, so two staged files
            // never share a folder and the whole folder can be deleted together with the file.
            string sTempPath = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString());
            Directory.CreateDirectory(sTempPath);
            return Path.Combine(sTempPath, Path.GetFileName(sourcePath));
        }

        /// <summary>
        /// Get device identification from audio device friendly name
        /// </summary>
        /// <param name="friendlyName">Device friendly name</param>
        /// <param name="deviceType">Render or Capture, never AudioDeviceType.All</param>
        /// <returns><see cref="DeviceID"/> (empty string if not found)</returns>
        public DeviceID GetDeviceIdFromFriendlyName(string friendlyName, AudioDeviceType deviceType)
        {
            // Looks up the HID serial for an audio endpoint name through HsMediaStatus; a null or
            // empty name skips the lookup and the id is built from an empty serial.
            logger.Trace("Entered the function; friendlyName={0}, deviceType={1}", friendlyName, deviceType);

            string serialNumber = string.Empty;
            if (!string.IsNullOrEmpty(friendlyName))
            {
                serialNumber = HsMediaStatus.GetHidSerialFromFriendlyName(friendlyName, AudioDeviceType2DataFlow(deviceType));
            }
            logger.Trace("Leaving the function, returning serial number: {0}", serialNumber);

            return DeviceID.FromSerialNumber(serialNumber);
        }

        /// <summary>
        /// Get friendly name of the default audio device.
        /// </summary>
        /// <param name="deviceType">
        /// <c>DeviceType.Capture</c> for microphones and <c>DeviceType.Render</c> for audio devices.
        /// Also possible to use <c>DeviceType.All</c> to check for supported device, this means that the device name will be returned even if sound card does not exist or is disabled.
        /// </param>
        /// <returns>Friendly name, string empty if not found</returns>
        public string GetDefaultAudioDevice(AudioDeviceType deviceType)
        {
            logger.Trace("Entered the function; deviceType={0}", deviceType);

            // The AudioDeviceType is cast straight to NAudio's DataFlow before the lookup, so All
            // is passed on as DataFlow.All.
            string friendlyName = HsMediaStatus.GetDefaultAudioDevice(AudioDeviceType2DataFlow(deviceType));
            logger.Trace("Leaving the function, returning friendly name: {0}", friendlyName);

            return friendlyName;
        }

        /// <summary>
        /// Opens a read-only connection to the device and queries for supported voice prompt languages.
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <returns>List of supported devices</returns>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public List<int> GetVoicePromptLanguages(DeviceID deviceId)
        {
            // Busy check and context lookup only; the list is whatever the context's configuration
            // object returns, and this method checks no status.
            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            HsConfiguration config = GetDeviceContext(deviceId).config;
            List<int> voicePromptLanguages = config.HsConfiguration_GetLastVoicePromptLanguageMap();

            return voicePromptLanguages;
        }

        /// <summary>
        /// Get list of wireless headset registrations (bases and headsets)
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <returns>List of registrations (<see cref="Registration"/>)</returns>
        public List<Registration> GetRegistrations(DeviceID deviceId)
        {
            // Log entry with parameters
            logger.Debug("Entered function");

            // Busy check first, then the registration list is read through the device's
            // configuration object.
            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            var ret = new List<Registration>();

            HsConfiguration config = GetDeviceContext(deviceId).config;
            UsbCfgApiStatusType status;

            List<HsCommunication.RegistrationInfo> list = null;
            status = config.HsConfiguration_GetRegistrationsList(ref list);

            // A non-OK status throws before the list is read, so the loop only runs on a list the
            // library reported as valid.
            if (status != UsbCfgApiStatusType.API_STATUS_OK)
            {
                string developerMessage = string.Format(
                    Properties.Resources.HsConfiguration_GetRegistrationsListFailedWith,
                    status);
                ThrowConfigException(statusCode: status, developerMessage: developerMessage);
            }

            foreach (var data in list)
            {
                Registration registration = new Registration();
                // The model name is resolved from the registration's device id through
                // HsCommunication, and the IPUI becomes a DeviceID of its own.
                registration.modelNamePP = HsCommunication.DeviceTypeString(data.DeviceId);
                registration.IPUI = DeviceID.FromIPUI(data.IPUI);
                // Connected is cast to a byte and converted: 0 is false, any other value true.
                registration.isConnected = Convert.ToBoolean((byte)data.Connected);
                ret.Add(registration);
            }
            logger.Trace($"Leaving function, returning {ret.Count} registrations");
            return ret;
        }

        /// <summary>
        /// Informs device that HsSetup tool has been started.
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        private void InformHsSetupToolStarted(DeviceID deviceId)
        {
            // Called for each device from OnHidEnumerationDoneFunc; GetDevicesLite has already
            // left out the device under update, so on that path this check passes.
            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            HsConfiguration config = GetDeviceContext(deviceId).config;

            config.HsConfiguration_SendToolStartedInd();
        }

        #endregion

        #region CallControl interface implementation

        /// <summary>
        /// Send Ring On command to the device
        /// </summary>
        /// <remarks>RingOn command will be sent only if call is currently ringing</remarks>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <param name="callId">Call ID</param>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public void RingOn(DeviceID deviceId, uint callId)
        {
            // Each call-control method follows one pattern: busy check, context lookup, one
            // HsCallControl command with the call id, and ThrowCallControlException for any status
            // other than OK. Here the command is RingOn.
            logger.Debug($"Entered the function; DeviceId={deviceId}, callId={callId}");

            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            UsbCcApiStatusType status = GetDeviceContext(deviceId).callControl.RingOn(callId);
            if (status != UsbCcApiStatusType.API_STATUS_OK)
            {
                // The serial and status go into the developer message; the user-facing text is
                // picked by the status mapping in ThrowCallControlException.
                string developerMessage = string.Format(Properties.Resources.HsCallControl_RingOnForDeviceKeyFailedWith, deviceId.SerialNumber, status);
                ThrowCallControlException(status, developerMessage);
            }

            // Log exit with return value
            logger.Trace("Leave function");
        }

        /// <summary>
        /// Send Ring Off command to the device
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <param name="callId">Call ID</param>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public void RingOff(DeviceID deviceId, uint callId)
        {
            logger.Debug($"Entered the function; DeviceId={deviceId}, callId={callId}");

            // Same pattern as RingOn with the RingOff command; the call id is passed through
            // unchanged.
            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            UsbCcApiStatusType status = GetDeviceContext(deviceId).callControl.RingOff(callId);
            if (status != UsbCcApiStatusType.API_STATUS_OK)
            {
                string developerMessage = string.Format(Properties.Resources.HsCallControl_RingOffForDeviceKeyFailedWith, deviceId.SerialNumber, status);
                ThrowCallControlException(status, developerMessage);
            }

            // Log exit with return value
            logger.Trace("Leave function");
        }

        /// <summary>
        /// Send Call Connected (On-Hook) command to the device
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <param name="callId">Call ID</param>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public void HookOn(DeviceID deviceId, uint callId)
        {
            logger.Debug($"Entered the function; DeviceId={deviceId}, callId={callId}");

            // Same pattern with the HookOn command.
            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            UsbCcApiStatusType status = GetDeviceContext(deviceId).callControl.HookOn(callId);
            if (status != UsbCcApiStatusType.API_STATUS_OK)
            {
                string developerMessage = string.Format(Properties.Resources.HsCallControl_HookOnForDeviceKeyFailedWith, deviceId.SerialNumber, status);
                ThrowCallControlException(status, developerMessage);
            }

            // Log exit with return value
            logger.Trace("Leave function");
        }

        /// <summary>
        /// Send Call Connected (Off-Hook) command to the device
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <param name="callId">Call ID</param>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public void HookOff(DeviceID deviceId, uint callId)
        {
            logger.Debug($"Entered the function; DeviceId={deviceId}, callId={callId}");

            // Same pattern with the HookOff command.
            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            UsbCcApiStatusType status = GetDeviceContext(deviceId).callControl.HookOff(callId);
            if (status != UsbCcApiStatusType.API_STATUS_OK)
            {
                string developerMessage = string.Format(Properties.Resources.HsCallControl_HookOffForDeviceKeyFailedWith, deviceId.SerialNumber, status);
                ThrowCallControlException(status, developerMessage);
            }

            // Log exit with return value
            logger.Trace("Leave function");
        }

        /// <summary>
        /// Send Mute On command to the device
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <param name="callId">Call ID</param>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public void MuteOn(DeviceID deviceId, uint callId)
        {
            logger.Debug($"Entered the function; DeviceId={deviceId}, callId={callId}");

            // Same pattern with the MuteOn command.
            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            UsbCcApiStatusType status = GetDeviceContext(deviceId).callControl.MuteOn(callId);
            if (status != UsbCcApiStatusType.API_STATUS_OK)
            {
                string developerMessage = string.Format(Properties.Resources.HsCallControl_MuteOnForDeviceKeyFailedWith, deviceId.SerialNumber, status);
                ThrowCallControlException(status, developerMessage);
            }

            // Log exit with return value
            logger.Trace("Leave function");
        }

        /// <summary>
        /// Send Mute Off command to the device
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <param name="callId">Call ID</param>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public void MuteOff(DeviceID deviceId, uint callId)
        {
            logger.Debug($"Entered the function; DeviceId={deviceId}, callId={callId}");

            // Same pattern with the MuteOff command.
            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            UsbCcApiStatusType status = GetDeviceContext(deviceId).callControl.MuteOff(callId);
            if (status != UsbCcApiStatusType.API_STATUS_OK)
            {
                string developerMessage = string.Format(Properties.Resources.HsCallControl_MuteOffForDeviceKeyFailedWith, deviceId.SerialNumber, status);
                ThrowCallControlException(status, developerMessage);
            }

            // Log exit with return value
            logger.Trace("Leave function");
        }

        /// <summary>
        /// Send Hold command to the device
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <param name="callId">Call ID</param>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public void Hold(DeviceID deviceId, uint callId)
        {
            logger.Debug($"Entered the function; DeviceId={deviceId}, callId={callId}");

            // Same pattern with the Hold command.
            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            UsbCcApiStatusType status = GetDeviceContext(deviceId).callControl.Hold(callId);
            if (status != UsbCcApiStatusType.API_STATUS_OK)
            {
                string developerMessage = string.Format(Properties.Resources.HsCallControl_HoldForDeviceKeyFailedWith, deviceId.SerialNumber, status);
                ThrowCallControlException(status, developerMessage);
            }

            // Log exit with return value
            logger.Trace("Leave function");
        }

        /// <summary>
        /// Send Unhold command to the device
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <param name="callId">Call ID</param>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        public void Unhold(DeviceID deviceId, uint callId)
        {
            logger.Debug($"Entered the function; DeviceId={deviceId}, callId={callId}");

            ContinueOnlyIfFWUNotEnabled(deviceId.SerialNumber);

            // Unhold maps to the library's Retrieve command, and its error text uses the Retrieve
            // resource.
            UsbCcApiStatusType status = GetDeviceContext(deviceId).callControl.Retrieve(callId);
            if (status != UsbCcApiStatusType.API_STATUS_OK)
            {
                string developerMessage = string.Format(Properties.Resources.HsCallControl_RetrieveForDeviceKeyFailedWith, deviceId.SerialNumber, status);
                ThrowCallControlException(status, developerMessage);
            }

            // Log exit with return value
            logger.Trace("Leave function");
        }

        #endregion

        #region Local event handlers

        /// <summary>
        /// Evaluates whether firmware is being updated to the device identified by serial number.
        /// Returns <c>false</c> in case no device is being updated.
        /// </summary>
        /// <param name="serialNumber">Serial number of the device</param>
        /// <returns>true if given device is being updated, otherwise false</returns>
        private bool IsFWUEnabled(string serialNumber) =>
            _hsFirmwareUpdate.SelectedFwuDevice != null &&
            _hsFirmwareUpdate.SelectedFwuDevice.serialNumber == serialNumber &&
            _callbackHandler.IsFwuEnabled();

        /// <summary>
        /// Throws a DeviceDataProviderException in case the device is being updated with firmware.
        /// </summary>
        private void ContinueOnlyIfFWUNotEnabled(string serialNumber)
        {
            // A device counts as busy only when it is the one selected in the update library and
            // the callback handler's enabled flag is set; selecting a device for a status query
            // alone doesn't make it busy.
            if (IsFWUEnabled(serialNumber))
            {
                // ERROR_DEVICE_BUSY with no developer message lets callers tell a temporary
                // refusal from a missing device.
                throw new DeviceDataProviderException(Properties.Resources.DeviceIsBeingUpdatedTryAgainLater, null, ErrorType.ERROR_DEVICE_BUSY);
            }
        }

        /// <summary>
        /// Handles HID call control events (received from HID managed dll)
        /// </summary>
        /// <param name="serial">Device serial number</param>
        /// <param name="ccApiCmd">Call control command</param>
        /// <param name="HsEvt">HID event ID</param>
        /// <param name="callId">Call ID</param>
        private void OnHeadsetCcEvent(String serial, UsbCcApiCallBackType ccApiCmd, byte HsEvt, uint callId)
        {
            // Turns a call-control callback into CallControlMessageArgs: a headset MMI request
            // carries the raw byte as a HeadsetEventType, while responses and rejects carry it as
            // the HeadsetCommandType they answer. Any other callback type leaves args null, and
            // subscribers are still invoked with null args.
            logger.Debug($"Entered the function; serial={serial}, ccApiCmd={ccApiCmd}, HsEvt={HsEvt}, callId={callId}");
            CallControlMessageArgs args = null;

            switch (ccApiCmd)
            {
                case UsbCcApiCallBackType.MMI_REQUEST_FROM_HS:
                    {
                        // The byte is cast without a range check, so values outside
                        // HeadsetEventType arrive as unnamed enum values.
                        args = new CallControlMessageArgs(DeviceID.FromSerialNumber(serial), (HeadsetEventType)HsEvt, callId);
                        break;
                    }
                case UsbCcApiCallBackType.CMD_RESPONSE:
                    {
                        args = new CallControlMessageArgs(DeviceID.FromSerialNumber(serial),
                            HeadsetEventType.CommandAccepted,
                            callId,
                            (HeadsetCommandType)HsEvt);
                        break;
                    }
                case UsbCcApiCallBackType.CMD_REJECT:
                    {
                        args = new CallControlMessageArgs(DeviceID.FromSerialNumber(serial), HeadsetEventType.CommandRejected, callId,
                            (HeadsetCommandType)HsEvt);
                        break;
                    }
            }

            // Log exit
            logger.Trace("Leave function (Invoking OnCallControlMessage)");
            // Raised synchronously on whatever thread delivered the callback; the null-conditional
            // skips it when nobody subscribed.
            OnCallControlMessage?.Invoke(this, args);
        }

        /// <summary>
        /// Handles HID status events (received from HID managed dll)
        /// </summary>
        /// <param name="serial">Device serial number</param>
        /// <param name="HsEvent">HID event ID</param>
        /// <param name="callId">Call ID</param>
        private void OnHeadsetStatusEvent(string serial, byte HsEvent, uint callId)
        {
            // Forwards every status callback as UpdateHeadsetStatusMessageArgs, casting the byte
            // to HeadsetStatusEventType without filtering.
            logger.Debug($"Entered the function OnHeadsetStatusEvent; serial={serial}, HsEvt={HsEvent}, callId={callId}");

            // Create event args object
            UpdateHeadsetStatusMessageArgs args = new UpdateHeadsetStatusMessageArgs(DeviceID.FromSerialNumber(serial), (HeadsetStatusEventType)HsEvent, callId);

            // Log exit
            logger.Trace("Leave function (Invoking OnUpdateHeadsetStatusMessage)");

            // Raise the event
            OnUpdateHeadsetStatusMessage?.Invoke(this, args);
        }

        /// <summary>
        /// Handles HID configuration events (received from HID managed dll)
        /// </summary>
        /// <param name="serial">Device serial number</param>
        /// <param name="cfgMsgCode">Configuration command Id</param>
        private void OnHeadsetConfigEvent(string serial, UsbCfgApiStatusType cfgMsgCode)
        {
            // Maps six configuration status codes to ConfigMessageType values; any other code
            // leaves args null and OnConfigMessage is still raised with it.
            logger.Debug("Entered the function; serial={0}, cfgMsgCode={1}", serial, cfgMsgCode);

            ConfigMessageArgs args = null;

            switch (cfgMsgCode)
            {
                case UsbCfgApiStatusType.API_STATUS_WIRELESS_HEADSET_BATTERY_UPDATE:
                    {
                        args = new ConfigMessageArgs(DeviceID.FromSerialNumber(serial), ConfigMessageType.WirelessHeadsetStatus);
                        break;
                    }
                case UsbCfgApiStatusType.API_STATUS_SMART_RELEASE_HEADSET_BATTERY_UPDATE:
                    {
                        args = new ConfigMessageArgs(DeviceID.FromSerialNumber(serial), ConfigMessageType.SmartReleaseStatus);
                        break;
                    }
                case UsbCfgApiStatusType.API_REGISTRATIONS_CHANGED:
                    {
                        args = new ConfigMessageArgs(DeviceID.FromSerialNumber(serial), ConfigMessageType.RegistrationsStatus);
                        break;
                    }
                case UsbCfgApiStatusType.API_SYNC_TIME_DATE_REQUESTED:
                    {
                        args = new ConfigMessageArgs(DeviceID.FromSerialNumber(serial), ConfigMessageType.SyncTimeDateRequest);
                        break;
                    }
                case UsbCfgApiStatusType.API_CONFIG_SETTING_CHANGED:
                    {
                        args = new ConfigMessageArgs(DeviceID.FromSerialNumber(serial), ConfigMessageType.ConfigSettingChanged);
                        break;
                    }
                case UsbCfgApiStatusType.API_STATUS_DEVICE_BATTERY_UPDATE:
                    {
                        args = new ConfigMessageArgs(DeviceID.FromSerialNumber(serial), ConfigMessageType.BatteryChargeStatusUpdated);
                        break;
                    }
            }

            // Log exit
            logger.Trace("Leave function (Invoking OnConfigMessage)");
            OnConfigMessage?.Invoke(this, args);
        }

        #region HID device events

        /// <summary>
        /// Device Inserted event handler (called from HS HID).
        /// </summary>
        /// <param name="hidEventArgs"></param>
        private void OnHidDeviceInsertedFunc(HidDeviceEventArgs hidEventArgs)
        {
            // Builds the per-device context on insertion: registers it, selects the device in the
            // configuration, call-control, status and trace objects in that order, pings it and
            // starts a periodic ping. It then re-selects the update device if this is the one last
            // used for an update, sets time and date on some device types in the background,
            // writes tool info, and raises OnDeviceInserted only when the args report enumDone. A
            // failed configuration selection removes the context again; a failed later selection
            // or first ping returns early and leaves the context registered without the parts not
            // yet created.
            logger.Debug($"Entered the function; HID device inserted: path={hidEventArgs.devicePath}");

            logger.Info($"HID device inserted: serial={hidEventArgs.serialNumber}");

            // device inserted, init device
            HsDeviceContext context = new HsDeviceContext();
            DeviceID deviceId = DeviceID.FromSerialNumber(hidEventArgs.serialNumber);

            // Update Device Context ...
            connectedDevices.TryAdd(deviceId, context);

            context.serialNumber = hidEventArgs.serialNumber;

            HsCommunication.DeviceInfo device = new HsCommunication.DeviceInfo();
            device.SerialNumber = hidEventArgs.serialNumber;

            // Create common objects
            context.config = new HsConfiguration();
            context.config.CfgMsgEvent += OnHeadsetConfigEvent;

            UsbCfgApiStatusType statusCode = context.config.HsSelectDevice(device);
            if (statusCode != UsbCfgApiStatusType.API_STATUS_OK)
            {
                string developerMessage = $"config.HsSelectDevice(\"{device.SerialNumber}\") failed with {statusCode}.";
                logger.Error(developerMessage);
                // A base that cannot be configured gets no context, so no command reaches its
                // missing call control.
                connectedDevices.TryRemove(deviceId, out _);
                return;
            }

            // HsConfiguration_SaveToolInfo runs right after a successful selection and
            // HsConfiguration_SetToolInfo near the end of this handler; a failure of the latter is
            // only logged.
            context.config.HsConfiguration_SaveToolInfo();

            // Create callcontrol object
            context.callControl = new HsCallControl();
            context.callControl.HsEvent += OnHeadsetCcEvent;

            // Call-control selection returns the configuration status type, like the other
            // HsSelectDevice calls in this handler.
            statusCode = context.callControl.HsSelectDevice(device);
            if (statusCode != UsbCfgApiStatusType.API_STATUS_OK)
            {
                string developerMessage = $"callControl.HsSelectDevice(\"{device.SerialNumber}\") failed with {statusCode}.";
                logger.Error(developerMessage);
                // Returning here keeps the context registered with config and callControl set but
                // no ping timer, so no periodic ping runs for it.
                return;
            }

            // Create updatestatus object
            context.updateStatus = new HsUpdateStatus();
            context.updateStatus.HsEvent += OnHeadsetStatusEvent;

            statusCode = context.updateStatus.HsSelectDevice(device);
            if (statusCode != UsbCfgApiStatusType.API_STATUS_OK)
            {
                string developerMessage = $"updateStatus.HsSelectDevice(\"{device.SerialNumber}\") failed with {statusCode}.";
                logger.Error(developerMessage);
                return;
            }

            //Create TargetTrace object
            context.targetTrace = new HsTargetTrace();

            statusCode = context.targetTrace.HsSelectDevice(device);
            if (statusCode != UsbCfgApiStatusType.API_STATUS_OK)
            {
                string developerMessage = $"targetTrace.HsSelectDevice(\"{device.SerialNumber}\") failed with {statusCode}.";
                logger.Error(developerMessage);
                return;
            }

            // Only API_COMMAND_FAILED stops setup; any other ping status carries on to create the
            // timer.
            if (context.callControl.Ping() == UsbCcApiStatusType.API_COMMAND_FAILED)
            {
                return;
            }

            // create ping timer for the device context
            context.pingTimer = new System.Timers.Timer(PING_TIMEOUT);
            // Elapsed runs on a thread-pool thread and ignores the ping result; the closure holds
            // this context even after it leaves connectedDevices, which is why the removal handler
            // stops and disposes the timer.
            context.pingTimer.Elapsed += (sender, e) => { context.callControl.Ping(); };
            context.pingTimer.AutoReset = true;
            context.pingTimer.Start();

            // When the device last selected for firmware update comes back, the update session is
            // pointed at the new HID connection; a failure there throws out of this handler.
            if (_hsFirmwareUpdate.SelectedFwuDevice != null && lastFWUDeviceId == deviceId)
            {
                // Refresh the firmware update device
                RefreshFWUDevice(deviceId);
            }

            // Only these device types get the time and date set; the list is rebuilt on each
            // insertion.
            string[] timedateSendDevTypeList = new string[5] { "7451", "7252", "7251", "7254", "3741" };
            if (timedateSendDevTypeList.Contains(context.config.SelectedDevice.DevType))
            {
                // Runs in the background so a slow time set doesn't hold up the insertion handler;
                // a failure is logged as a warning only.
                Task.Run(() =>
                {
                    var timeDateStatus = context.config.HsConfiguration_SetTimeDate();
                    if (timeDateStatus != UsbCfgApiStatusType.API_STATUS_OK)
                    {
                        string developerMessage = $"HsConfiguration_SetTimeDate() of device with IPUI {deviceId} failed with {timeDateStatus}.";
                        logger.Warn(developerMessage);
                    }
                });
            }

            statusCode = context.config.HsConfiguration_SetToolInfo();
            if (statusCode != UsbCfgApiStatusType.API_STATUS_OK)
            {
                string developerMessage = $"HsConfiguration_SetToolInfo() of device with IPUI {deviceId} failed with {statusCode}.";
                logger.Warn(developerMessage);
            }


            // Without enumDone no OnDeviceInserted is raised, but the device is still registered
            // and is listed by GetDevices and GetDevicesLite.
            if (hidEventArgs.enumDone)
            {
                UsbDeviceEventArgs args = new UsbDeviceEventArgs(deviceId);

                logger.Trace("(Invoking OnDeviceInserted)");
                OnDeviceInserted?.Invoke(this, args);
            }

            // Log exit
            logger.Trace("Leave function");
        }

        /// <summary>
        /// Device Removed event handler (called from HsHid.cs).
        /// </summary>
        /// <param name="hidEventArgs"></param>
        private void OnHidDeviceRemovedFunc(HidDeviceEventArgs hidEventArgs)
        {
            // Removes the context, stops and disposes its ping timer and detaches the three
            // library handlers, so events from the dropped objects no longer reach this provider.
            // OnDeviceRemoved is raised even when no context was registered, for example after a
            // failed configuration selection.
            logger.Debug("Entered the function; HID device removed: path={0}", hidEventArgs.devicePath);

            logger.Info($"HID device removed: serial={hidEventArgs.serialNumber}");

            // Remove the device context component
            HsDeviceContext context;
            DeviceID deviceId = DeviceID.FromSerialNumber(hidEventArgs.serialNumber);
            if (connectedDevices.TryRemove(deviceId, out context))
            {
                if (context.pingTimer != null)
                {
                    context.pingTimer.Stop();
                    context.pingTimer.Dispose();
                }
                if (context.config != null) context.config.CfgMsgEvent -= OnHeadsetConfigEvent;
                if (context.callControl != null) context.callControl.HsEvent -= OnHeadsetCcEvent;
                if (context.updateStatus != null) context.updateStatus.HsEvent -= OnHeadsetStatusEvent;
            }

            UsbDeviceEventArgs args = new UsbDeviceEventArgs(deviceId);

            // Log exit
            logger.Trace("(Invoking OnDeviceRemoved)");
            OnDeviceRemoved?.Invoke(this, args);
            logger.Trace("Leave function");
        }

        /// <summary>
        /// Device Enumeration done event hadler (called from HsHid.cs)
        /// </summary>
        private void OnHidEnumerationDoneFunc()
        {
            // Signals enumDoneEvent before calling GetDevicesLite; in the other order
            // GetDevicesLite would wait on the unset event on this same thread and never return.
            logger.Debug("HID device enumeration done.");

            enumDoneEvent.Set();

            // Enumeration done, inform the devices that HsSetup tool has been started.
            GetDevicesLite().ForEach(d => InformHsSetupToolStarted(d.deviceId));

            return;
        }

        #endregion

        #endregion

        /// <summary>
        /// Lists phone names from a new EhsSetting with DEFAULT_PHONE_NAME inserted first, so the
        /// default entry is always index 0; choosing it in UpdateSettings makes
        /// SendXmlConfigToDevice skip the EHS push.
        /// </summary>
        public List<string> GetPhoneNames()
        {
            EhsSetting ehsInfo = new EhsSetting();
            List<string> names = ehsInfo.getPhoneNames();
            names.Insert(0, DEFAULT_PHONE_NAME);
            return names;
        }

        /// <summary>
        /// Plain numeric cast: it relies on AudioDeviceType's members having the same values as
        /// NAudio's DataFlow Render, Capture and All.
        /// </summary>
        private static DataFlow AudioDeviceType2DataFlow(AudioDeviceType from)
        {
            return (DataFlow)from;
        }

        /// <summary>
        /// Prepares the FWU API to perform either EEPROM settings or firmware update operations towards the given device.
        /// </summary>
        /// <param name="deviceId">Device to be connected to</param>
        private void SelectFWUDevice(DeviceID deviceId)
        {
            // A new library session is set up only when none exists or the requested device
            // differs from lastFWUDeviceId; otherwise the current one is reused. The order is stop
            // any update, destroy the old session, register the three callbacks, construct for the
            // serial, then select the device; lastFWUDeviceId changes only after selection
            // succeeds, so a failure makes the next call try again.
            if (_hsFirmwareUpdate.SelectedFwuDevice == null || lastFWUDeviceId != deviceId)
            {
                HsFirmwareUpdate.StopUpdate();
                var state = HsFirmwareUpdate.Destructor();
                // A state of 0 is logged as success; any other value is logged with its code and
                // setup continues.
                logger.Debug("Fwu Destructor() {0}. ({1})", (state == 0) ? "successful" : "failed", state);

                HsFirmwareUpdate.RegisterForEvents(_notifyCallback, _statusCallback, _progressCallback);
                logger.Debug("RegisterForEvents called (_notifyCallback={0})", _notifyCallback);

                // The serial comes from the registered context, so an unregistered device throws
                // ERROR_DEVICE_NOT_FOUND here, after the old session was already destroyed.
                string serial = GetDeviceContext(deviceId).serialNumber;
                state = HsFirmwareUpdate.Constructor(serial);
                logger.Debug("Fwu Constructor({0}) {1}. ({2})", serial, (state == 0) ? "successful" : "failed", state);

                HsCommunication.DeviceInfo device = new HsCommunication.DeviceInfo();
                device.SerialNumber = serial;
                UsbCfgApiStatusType result = _hsFirmwareUpdate.HsSelectDevice(device);
                if (result != UsbCfgApiStatusType.API_STATUS_OK)
                {
                    ThrowConfigException(statusCode: result, developerMessage:
                        string.Format(Properties.Resources.SelectFWUDeviceFailedWith, serial, result));
                }
                lastFWUDeviceId = deviceId;
            }
        }

        /// <summary>
        /// Refreshes the FWU device if the given device is being updated at the moment.
        /// </summary>
        /// <param name="deviceId">Device to be connected to</param>
        private void RefreshFWUDevice(DeviceID deviceId)
        {
            // Re-selects the device in the existing update session without rebuilding it, and only
            // when that session belongs to this device id; the serial comes from the freshly
            // registered context.
            if (_hsFirmwareUpdate.SelectedFwuDevice != null && lastFWUDeviceId == deviceId)
            {
                HsCommunication.DeviceInfo device = new HsCommunication.DeviceInfo();
                device.SerialNumber = GetDeviceContext(deviceId).serialNumber;
                UsbCfgApiStatusType result = _hsFirmwareUpdate.HsSelectDevice(device);
                if (result != UsbCfgApiStatusType.API_STATUS_OK)
                {
                    ThrowConfigException(statusCode: result, developerMessage:
                        string.Format(Properties.Resources.RefreshFWUDeviceFailedWith, deviceId.SerialNumber, result));
                }
            }
        }

        /// <summary>
        /// Get entire device configuration from selected device.
        /// </summary>
        private void GetConfigFromDevice(DeviceID deviceId)
        {
            // A non-OK status is thrown through ThrowConfigException; GetSettings and
            // UpdateSettings call this first, so an unreachable device fails before any value is
            // read or written.
            UsbCfgApiStatusType status = GetDeviceContext(deviceId).config.HsConfiguration_GetConfigFromDevice();
            if (status != UsbCfgApiStatusType.API_STATUS_OK)
            {
                ThrowConfigException(statusCode: status, developerMessage:
                    string.Format(Properties.Resources.HsConfiguration_GetConfigFromDeviceFailedWith, status));
            }
        }

        /// <summary>
        /// Get EHS information from configuration.
        /// </summary>
        private void GetEhsInfo(DeviceID deviceId)
        {
            // Loads EHS information with the same status-to-exception handling; both settings
            // paths call it after the configuration read.
            UsbCfgApiStatusType status = GetDeviceContext(deviceId).config.HsConfiguration_GetEhsInfo();
            if (status != UsbCfgApiStatusType.API_STATUS_OK)
            {
                ThrowConfigException(statusCode: status, developerMessage:
                    string.Format(Properties.Resources.HsConfiguration_GetEhsInfoFailedWith, status));
            }
        }

        /// <summary>
        /// Get LCID identifiers from device.
        /// </summary>
        private void GetLanguageIdsFromDevice(DeviceID deviceId)
        {
            // Loads the language identifiers with the same status-to-exception handling, before
            // the voice prompt language is read or set.
            UsbCfgApiStatusType status = GetDeviceContext(deviceId).config.HsConfiguration_GetLanguageIdsFromDevice();
            if (status != UsbCfgApiStatusType.API_STATUS_OK)
            {
                ThrowConfigException(statusCode: status, developerMessage:
                    string.Format(Properties.Resources.HsConfiguration_GetLanguageIdsFromDeviceFailedWith, status));
            }
        }

        /// <summary>
        /// Set device setting by identifier.
        /// Does nothing if setting is null.
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        /// <param name="settingId">Unique identifier of setting (<see cref="UsbCfgApiSettingsType"/>)</param>
        /// <param name="settingValue">Value of the setting.
        /// Type must be convertible with Convert.ToInt32()!</param>
        /// <exception cref="DeviceDataProviderException">Exception thrown in case of all possible errors</exception>
        private void SetSetting(DeviceID deviceId, UsbCfgApiSettingsType settingId, object settingValue)
        {
            // Null means leave the setting unchanged: a nullable value without a value boxes to
            // null, so unset properties send nothing.
            if (settingValue == null)
                return;

            // Convert.ToInt32 turns a bool into 1 or 0 and an enum into its underlying number, so
            // a PowerModeType cast from 2 goes back as 2.
            int value = Convert.ToInt32(settingValue);

            UsbCfgApiStatusType status = GetDeviceContext(deviceId).config.HsConfiguration_SetSetting(settingId, value);
            if (status != UsbCfgApiStatusType.API_STATUS_OK)
            {
                // settingId and value are passed on so an invalid-parameter or invalid-id status
                // becomes an error naming this setting.
                ThrowConfigException(statusCode: status, developerMessage:
                    string.Format(Properties.Resources.HsConfiguration_SetSettingFailedWith, settingId, status),
                    settingId: settingId, settingValue: value);
            }
        }

        /// <summary>
        /// Send configuration to device.
        /// </summary>
        private void SendConfigToDevice(DeviceID deviceId)
        {
            // Called once per UpdateSettings, after every setter has run and before the EHS step.
            UsbCfgApiStatusType status = GetDeviceContext(deviceId).config.HsConfiguration_SendConfigToDevice();
            if (status != UsbCfgApiStatusType.API_STATUS_OK)
            {
                ThrowConfigException(statusCode: status, developerMessage:
                    string.Format(Properties.Resources.HsConfiguration_SendConfigToDeviceFailedWith, status));
            }
        }

        /// <summary>
        /// Checks whether EHS XML configuration file needs to be send to device based on settings.
        /// </summary>
        /// <param name="deviceId">Identifies target device (<see cref="Device"/>)</param>
        private void SendXmlConfigToDevice(DeviceID deviceId, DeviceSettings settings)
        {
            // Skips the EHS step when there is no general block, no EHS block, no phone name, or
            // the name equals DEFAULT_PHONE_NAME; GetSettings produces such a null or default name
            // when EHS is unsupported, unreadable or its database is missing.
            if (settings.General == null)
                return;

            if (settings.General.EHSSettings == null)
                return;

            if (settings.General.EHSSettings.PhoneName == null)
                return;

            if (settings.General.EHSSettings.PhoneName == DEFAULT_PHONE_NAME)
                return;

            HsDeviceContext deviceContext = GetDeviceContext(deviceId);
            // The name is stored on the configuration object before both indications are sent.
            deviceContext.config.setPhoneName = settings.General.EHSSettings.PhoneName;
            UsbCfgApiStatusType status = deviceContext.config.HsConfiguration_SendSetEhsConfigInd(settings.General.EHSSettings.PhoneName);
            if (status != UsbCfgApiStatusType.API_STATUS_OK)
            {
                ThrowConfigException(statusCode: status, developerMessage:
                    string.Format(Properties.Resources.HsConfiguration_SendSetEhsConfigIndFailedWith, status));
            }

            status = deviceContext.config.HsConfiguration_SendSetEhsAudioConfigInd(settings.General.EHSSettings.PhoneName);
            if (status != UsbCfgApiStatusType.API_STATUS_OK)
            {
                ThrowConfigException(statusCode: status, developerMessage:
                    string.Format(Properties.Resources.HsConfiguration_SendSetEhsAudioConfigIndFailedWith, status));
            }

            // The slider position is looked up by phone name in a new EhsSetting; an empty result
            // throws API_SLIDER_POSITION_NOT_FOUND after both indications were already sent.
            var position = new EhsSetting().getSliderPositionFromName(settings.General.EHSSettings.PhoneName);
            if (position == string.Empty)
            {
                status = UsbCfgApiStatusType.API_SLIDER_POSITION_NOT_FOUND;
                ThrowConfigException(statusCode: status, developerMessage:
                    string.Format(Properties.Resources.SliderPositionNotFoundInXmlFile, settings.General.EHSSettings.PhoneName, status));
                return;
            }
            // Writing the position into the caller's object is how UpdateSettings hands it back.
            settings.General.EHSSettings.SliderPosition = position;
        }

        /// <summary>
        /// Get SmartReleaseHeadset type from UsbCfgApiConfInfoType.
        /// </summary>
        /// <param name="confSrHsValue">Configuration information SR Headset type</param>
        /// <returns>SmartReleaseHeadset type</returns>
        private SmartReleaseHeadsetType GetSmartReleaseHeadsetType(ConfSrHsType confSrHsValue)
        {
            // MONO and STEREO map to their counterparts; every other value becomes None.
            switch (confSrHsValue)
            {
                case ConfSrHsType.MONO:
                    return SmartReleaseHeadsetType.Mono;
                case ConfSrHsType.STEREO:
                    return SmartReleaseHeadsetType.Stereo;
                default:
                    return SmartReleaseHeadsetType.None;
            }
        }

        /// <summary>
        /// Converts UsbCfgApiBatteryStatusType value to BatteryLevel instance.
        /// </summary>
        /// <param name="confBatteryStatusType">Configuration information Battery status type value</param>
        /// <returns>BatteryLevel instance</returns>
        private BatteryLevel? GetBatteryLevel(ConfBatteryStatusType? confBatteryStatusType)
        {
            // Null input gives null, the seven known levels map one to one, and any other value
            // also gives null.
            if (confBatteryStatusType == null)
                return null;

            if (confBatteryStatusType != null)
            {
                switch (confBatteryStatusType)
                {
                    case ConfBatteryStatusType.CRITICAL:
                        return BatteryLevel.Critical;
                    case ConfBatteryStatusType.LOW:
                        return BatteryLevel.Low;
                    case ConfBatteryStatusType.TWENTY:
                        return BatteryLevel.Twenty;
                    case ConfBatteryStatusType.FORTY:
                        return BatteryLevel.Forty;
                    case ConfBatteryStatusType.SIXTY:
                        return BatteryLevel.Sixty;
                    case ConfBatteryStatusType.EIGHTY:
                        return BatteryLevel.Eighty;
                    case ConfBatteryStatusType.FULL:
                        return BatteryLevel.Full;
                }
            }
            return null;
        }

        /// <summary>
        /// Get device context from devicecontext list using Device Instance ID
        /// </summary>
        /// <param name="deviceId">Device Instance ID</param>
        /// <returns>Device context</returns>
        private HsDeviceContext GetDeviceContext(DeviceID deviceId)
        {
            HsDeviceContext context;
            // Every command and query locates its context here; a missing entry throws
            // ERROR_DEVICE_NOT_FOUND with the serial in the developer message.
            if (!connectedDevices.TryGetValue(deviceId, out context))
            {
                string developerMessage = string.Format(Properties.Resources.DeviceWithSerialKeyWasNotFound, deviceId.SerialNumber);
                throw new DeviceDataProviderException(Properties.Resources.DeviceNotFound, developerMessage, ErrorType.ERROR_DEVICE_NOT_FOUND);
            }
            return context;
        }

        /// <summary>
        /// Checks whether the situation degrades into an exception and prepares a <c>DeviceDataProviderException</c> accordingly.
        /// No exception is prepared if status code is API_STATUS_OK.
        /// </summary>
        /// <param name="statusCode">Status code received</param>
        /// <param name="developerMessage">Developer message of the exception if prepared</param>
        private void ThrowCallControlException(UsbCcApiStatusType statusCode, string developerMessage = null)
        {
            // Logs first, then throws for every status except OK: check, parameter, id,
            // unknown-command, no-response, buffer and timeout statuses become ERROR_CALL_CONTROL,
            // COMMAND_FAILED becomes ERROR_COMMAND_UNSUCCESSFUL, and anything else ERROR_UNKNOWN.
            // Callers in this class only reach it with a non-OK status.
            logger.Warn("developerMessage={0}, statusCode={1}", developerMessage, statusCode);

            switch (statusCode)
            {
                case UsbCcApiStatusType.API_STATUS_OK:
                    break;

                case UsbCcApiStatusType.API_CHECK_FAILED:
                case UsbCcApiStatusType.API_PARAMETER_INVALID:
                case UsbCcApiStatusType.API_SET_ID_INVALID:
                case UsbCcApiStatusType.API_UNKNOWN_COMMAND:
                case UsbCcApiStatusType.API_NO_RESPONSE:
                case UsbCcApiStatusType.API_BUFFER_SIZE_ERROR:
                case UsbCcApiStatusType.API_TIMEOUT:
                    throw new DeviceDataProviderException(Properties.Resources.CallControlErrorEncountered,
                        developerMessage, ErrorType.ERROR_CALL_CONTROL);

                case UsbCcApiStatusType.API_COMMAND_FAILED:
                    throw new DeviceDataProviderException(Properties.Resources.DeviceCommandWasNotExecutedSuccessfully,
                        developerMessage, ErrorType.ERROR_COMMAND_UNSUCCESSFUL);

                default:
                    throw new DeviceDataProviderException(Properties.Resources.UnknownCallControlErrorEncountered,
                        developerMessage, ErrorType.ERROR_UNKNOWN);
            }
        }

        /// <summary>
        /// Throws a <c>DeviceDataProviderException</c> based on configuration API status.
        /// </summary>
        /// <param name="statusCode">
        /// Status code received (anything listed in <c>UsbCfgApiStatusType</c>).
        /// </param>
        /// <param name="developerMessage">
        /// Underlying exception message for the main exception.
        /// This should describe the error that caused the exception to be thrown (default null).
        /// </param>
        /// <param name="settingId">
        /// Id of the setting that was attempted to be changed.
        /// See <c>UsbCfgApiSettingsType</c> for a list of possible settings (default UsbCfgApiSettingsType.PARAMETER_INVALID).
        /// </param>
        /// <param name="settingValue">
        /// Value attempted to give for the setting
        /// </param>
        private void ThrowConfigException(UsbCfgApiStatusType statusCode,
            string developerMessage = null,
            UsbCfgApiSettingsType settingId = UsbCfgApiSettingsType.PARAMETER_INVALID,
            int settingValue = -1)
        {
            // Logs the status with setting id and value, then throws for every status except OK;
            // the ErrorType depends on the status alone, except for the parameter and setting-id
            // cases below.
            logger.Warn("developerMessage={0}, statusCode={1}, settingId={2}, settingValue={3}", developerMessage, statusCode, settingId, settingValue);

            switch (statusCode)
            {
                case UsbCfgApiStatusType.API_STATUS_OK:
                    break;

                case UsbCfgApiStatusType.API_DEVICE_BUSY:
                // Busy and no-access both surface as ERROR_DEVICE_NOT_FOUND, the same type
                // GetDeviceContext uses for a missing context.
                case UsbCfgApiStatusType.API_DEVICE_NOACCESS:
                    {
                        throw new DeviceDataProviderException(Properties.Resources.DeviceNotFound, developerMessage, ErrorType.ERROR_DEVICE_NOT_FOUND);
                    }

                case UsbCfgApiStatusType.API_COMMAND_FAILED:
                    {
                        throw new DeviceDataProviderException(Properties.Resources.DeviceCommandWasNotExecutedSuccessfully, developerMessage,
                            ErrorType.ERROR_COMMAND_UNSUCCESSFUL);
                    }

                case UsbCfgApiStatusType.API_NO_RESPONSE:
                    {
                        throw new DeviceDataProviderException(Properties.Resources.NoResponseFromDevice, developerMessage,
                            ErrorType.ERROR_DEVICE_NOT_RESPONDING);
                    }

                case UsbCfgApiStatusType.API_CHECK_FAILED:
                    {
                        throw new DeviceDataProviderException(Properties.Resources.ApiCheckFailedPleaseUpdateFirmwareOnDevice, developerMessage,
                            ErrorType.ERROR_CONFIG_API_MISMATCH);
                    }

                case UsbCfgApiStatusType.API_PARAMETER_INVALID:
                    {
                        // The default PARAMETER_INVALID setting id marks that no setting was
                        // given; only SetSetting passes a real id, so only setting writes yield
                        // ERROR_INVALID_SETTING_VALUE carrying the value and id.
                        if (settingId != UsbCfgApiSettingsType.PARAMETER_INVALID)
                        {
                            throw new DeviceDataProviderException(string.Format(Properties.Resources.InvalidValueForDeviceSetting, settingValue, settingId),
                                developerMessage, ErrorType.ERROR_INVALID_SETTING_VALUE, settingValue, settingId);
                        }
                        else
                        {
                            throw new DeviceDataProviderException(Properties.Resources.UnknownConfigurationErrorEncountered, developerMessage,
                                ErrorType.ERROR_UNKNOWN);
                        }
                    }

                case UsbCfgApiStatusType.API_SET_ID_INVALID:
                    {
                        // Same marker rule: a real id yields ERROR_INVALID_SETTING naming it,
                        // otherwise the generic unknown configuration error.
                        if (settingId != UsbCfgApiSettingsType.PARAMETER_INVALID)
                        {
                            throw new DeviceDataProviderException(string.Format(Properties.Resources.UnknownDeviceSetting, settingId), developerMessage,
                                ErrorType.ERROR_INVALID_SETTING, settingId);
                        }
                        else
                        {
                            throw new DeviceDataProviderException(Properties.Resources.UnknownConfigurationErrorEncountered, developerMessage,
                                ErrorType.ERROR_UNKNOWN);
                        }
                    }

                case UsbCfgApiStatusType.API_EHS_PHONEMODEL_NOT_FOUND:
                    {
                        throw new DeviceDataProviderException(Properties.Resources.NotPossibleToGetPhoneModelFromDevice, developerMessage,
                            ErrorType.ERROR_EHS_PHONEMODEL_NOT_FOUND);
                    }

                case UsbCfgApiStatusType.API_EHS_SETTINGS_NOT_SET:
                    {
                        throw new DeviceDataProviderException(Properties.Resources.NotPossibleToSetEHSConfigurationToDevice, developerMessage,
                            ErrorType.ERROR_EHS_SETTINGS_NOT_SET);
                    }

                case UsbCfgApiStatusType.API_EHS_PHONENAME_NOT_FOUND:
                    {
                        throw new DeviceDataProviderException(Properties.Resources.NotPossibleToGetPhoneNameFromConfiguration, developerMessage,
                            ErrorType.ERROR_EHS_PHONENAME_NOT_FOUND);
                    }

                // SendXmlConfigToDevice raises this status itself when no slider position matches
                // the chosen phone name.
                case UsbCfgApiStatusType.API_SLIDER_POSITION_NOT_FOUND:
                    {
                        throw new DeviceDataProviderException(Properties.Resources.NotPossibleToGetSliderPositionFromConfiguration, developerMessage,
                            ErrorType.ERROR_EHS_SLIDER_POSITION_NOT_FOUND);
                    }

                case UsbCfgApiStatusType.API_VP_LANGUAGE_MAP_INVALID:
                    {
                        throw new DeviceDataProviderException(Properties.Resources.NotPossibleToGetVoicePromptLanguagesFromDevice, developerMessage,
                            ErrorType.ERROR_VP_LANGUAGE_MAP_INVALID);
                    }

                case UsbCfgApiStatusType.API_VP_LCID_NOT_FOUND:
                    {
                        throw new DeviceDataProviderException(Properties.Resources.NotPossibleToSetVoicePromptLanguageIdentifier, developerMessage,
                            ErrorType.ERROR_VP_LCID_NOT_FOUND);
                    }

                case UsbCfgApiStatusType.API_VP_LANGUAGE_NOT_FOUND:
                    {
                        throw new DeviceDataProviderException(Properties.Resources.NotPossibleToGetVoicePromptLanguageName, developerMessage,
                            ErrorType.ERROR_VP_LANGUAGE_NOT_FOUND);
                    }

                default:
                    // Every remaining status becomes ERROR_UNKNOWN with the generic configuration
                    // text.
                    throw new DeviceDataProviderException(Properties.Resources.UnknownConfigurationErrorEncountered, developerMessage,
                        ErrorType.ERROR_UNKNOWN);
            }
        }
    }
}
