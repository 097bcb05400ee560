using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace HeadsetApi
{
    /// <summary>
    /// Base of the headset APIs: the logger and native log callback, device selection and
    /// discovery, the device information that discovery reads, and the configuration mails that
    /// carry it. A configuration request is [type (u16), operation, arguments]; its confirm is
    /// [type, operation, status, data]; an event from the base is [type, status].
    /// </summary>
    public class HsCommunication
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void LogCallbackType(LoggerTraceLevelType level, string message);

        /// <summary>Kept in a static field so the native libraries can call it for the whole run.</summary>
        public static LogCallbackType logCallback = LoggingCallBackHandler;

        public HsHid.HsHidDevice SelectedDevice;

        protected const ushort CfgRequestMail = 0x5301, CfgConfirmMail = 0x5302, CfgEventMail = 0x5303;
        protected enum CfgOp : byte
        {
            DeviceInfo, RegistrationInfo, GetConfig, SetConfig, ClearRegistrations, FactoryReset, Restart,
            SetTimeDate, SetToolInfo, ToolStarted, SetEhsConfig, SetEhsAudioConfig, GetVpLanguage, SetVpLanguage
        }
        private const int ResponseTimeout = 3000;
        /// <summary>
        /// Each request carries a tag that its confirm gives back: a confirm still on its way to
        /// another handle of the base is not taken for the answer to a later request.
        /// </summary>
        private static int requestTag;

        /// <summary>
        /// Each handle open on a base gets each of its mails, so requests are serialized per base
        /// (its serial number), whichever handle they go through.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> baseLocks = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();

        public class DeviceInfo
        {
            public string SerialNumber;
            public string DeviceType;
            public string DeviceTypePP;
            public string DeviceTypeSpeakerphone;
            public string firmwareVersion;
            public string firmwareVersionPP;
            public string firmwareBuilddate;
            public string firmwareBuilddatePP;
            public bool? batteryCharging;
            public ConfBatteryStatusType? batteryLevel;
            public ConfSrHsType SmartReleaseHeadset = ConfSrHsType.NOT_SET;
        }

        public class RegistrationInfo
        {
            public ConfDeviceType DeviceId;
            public byte[] IPUI;
            public ConfBoolType Connected;
        }

        /// <summary>Routes a line of a native library's log to NLog at its level.</summary>
        public static void LoggingCallBackHandler(LoggerTraceLevelType level, string message)
        {
            logger.Log(LogLevel.FromOrdinal(Math.Min((int)level, (int)LoggerTraceLevelType.LVL_ERROR)), message);
        }

        protected void UsbErrorCallback(HsHid.HsHidDevice device, string message)
        {
            logger.Error("USB error on {0} ({1}): {2}", DeviceTypeVariantString(device), device.serialNumber, message);
        }

        public UsbCfgApiStatusType SelectDevice(DeviceInfo Device)
        {
            if (SelectedDevice != null)
            {
                SelectedDevice.Close();
            }

            List<HsHid.HsHidDevice> devices = HsHid.HsHidMonitor.FindCompatibleHidDevices();
            if (devices.Count <= 0)
            {
                return UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES;
            }

            var device = devices.FirstOrDefault(d => d.serialNumber.Equals(Device.SerialNumber));
            if (device == null)
            {
                return UsbCfgApiStatusType.CANNOT_FIND_DEVICE;
            }

            SelectedDevice = device;
            if (!SelectedDevice.Initialize())
            {
                logger.Warn("Could not initialize USB communication with device. It may have been removed.");
                return UsbCfgApiStatusType.DEVICE_REMOVED;
            }

            logger.Debug("Device selected: {0}", SelectedDevice.serialNumber);
            SelectedDevice.MailSendErrorEvent += UsbErrorCallback;
            return UsbCfgApiStatusType.SUCCESS;
        }

        /// <summary>
        /// The compatible devices plugged in now: those whose MMI and SYS providers pass
        /// HsBrandSettings, less those that skip names. Lite reads no more than that.
        /// </summary>
        public static List<DeviceInfo> FindDevices(Func<string, bool> skip = null, bool lite = false)
        {
            var found = new List<DeviceInfo>();
            foreach (var device in HsHid.HsHidMonitor.FindCompatibleHidDevices())
            {
                if (skip != null && skip(device.serialNumber) || !device.Initialize())
                {
                    continue;
                }
                try
                {
                    uint mmiProvider = ReadByte(device, ConfDeviceInfoType.MMI_PROVIDER) ?? 255;
                    uint sysProvider = ReadByte(device, ConfDeviceInfoType.SYS_PROVIDER) ?? 255;
                    if (!HsBrandSettings.IsCompatible(mmiProvider, sysProvider))
                    {
                        logger.Debug("Device {0} is not compatible (providers {1}/{2})", device.serialNumber, mmiProvider, sysProvider);
                        continue;
                    }
                    found.Add(lite ? new DeviceInfo { SerialNumber = device.serialNumber, DeviceType = device.DevType } : ReadDeviceInfo(device));
                }
                finally
                {
                    device.Close();
                }
            }
            return found;
        }

        /// <summary>Reads the device information items of an open device.</summary>
        protected static DeviceInfo ReadDeviceInfo(HsHid.HsHidDevice device)
        {
            byte? charging = ReadByte(device, ConfDeviceInfoType.BATTERY_CHARGING);
            byte? battery = ReadByte(device, ConfDeviceInfoType.BATTERY_LEVEL);
            return new DeviceInfo
            {
                SerialNumber = device.serialNumber,
                DeviceType = DeviceTypeString((ConfDeviceType)(ReadByte(device, ConfDeviceInfoType.DEVICE_TYPE_WIRED) ?? (byte)ConfDeviceType.NO_DEVICE)),
                DeviceTypePP = DeviceTypeString((ConfDeviceType)(ReadByte(device, ConfDeviceInfoType.DEVICE_TYPE_WIRELESS) ?? (byte)ConfDeviceType.NO_DEVICE)),
                DeviceTypeSpeakerphone = SpeakerphoneString((ConfSpeakerphoneType)(ReadByte(device, ConfDeviceInfoType.SPEAKERPHONE) ?? (byte)ConfSpeakerphoneType.NO_DEVICE)),
                firmwareVersion = ReadText(device, ConfDeviceInfoType.FW_VERSION_WIRED),
                firmwareVersionPP = ReadText(device, ConfDeviceInfoType.FW_VERSION_WIRELESS),
                firmwareBuilddate = FirmwareBuilddateString(ReadItem(device, ConfDeviceInfoType.FW_BUILDDATE_WIRED)),
                firmwareBuilddatePP = FirmwareBuilddateString(ReadItem(device, ConfDeviceInfoType.FW_BUILDDATE_WIRELESS)),
                batteryCharging = charging < (byte)ConfBoolType.MAX ? charging == (byte)ConfBoolType.ON : (bool?)null,
                batteryLevel = battery < (byte)ConfBatteryStatusType.MAX ? (ConfBatteryStatusType)battery : (ConfBatteryStatusType?)null,
                SmartReleaseHeadset = (ConfSrHsType)(ReadByte(device, ConfDeviceInfoType.SR_HEADSET) ?? (byte)ConfSrHsType.NOT_SET),
            };
        }

        /// <summary>One device information item, or null when the device does not give it.</summary>
        protected static byte[] ReadItem(HsHid.HsHidDevice device, ConfDeviceInfoType item)
        {
            return Request(device, CfgOp.DeviceInfo, new[] { (byte)item }, out byte[] answer) == UsbCfgApiStatusType.API_STATUS_OK ? answer : null;
        }

        protected static byte? ReadByte(HsHid.HsHidDevice device, ConfDeviceInfoType item)
        {
            var answer = ReadItem(device, item);
            return answer?.Length > 0 ? answer[0] : (byte?)null;
        }

        protected static string ReadText(HsHid.HsHidDevice device, ConfDeviceInfoType item)
        {
            var answer = ReadItem(device, item);
            return answer == null ? string.Empty : System.Text.Encoding.ASCII.GetString(answer);
        }

        /// <summary>Sends a configuration request and waits for its confirm.</summary>
        protected static UsbCfgApiStatusType Request(HsHid.HsHidDevice device, CfgOp op, byte[] args, out byte[] answer)
        {
            answer = new byte[0];
            if (device == null)
            {
                return UsbCfgApiStatusType.API_DEVICE_NOACCESS;
            }
            byte[] reply = null;
            byte tag = (byte)Interlocked.Increment(ref requestTag);
            using (var received = new ManualResetEventSlim())
            {
                HsHid.HsHidDevice.MailReceivedHandler handler = (data, d) =>
                {
                    if (data.Length >= 5 && BitConverter.ToUInt16(data, 0) == CfgConfirmMail && data[2] == (byte)op && data[3] == tag)
                    {
                        reply = data;
                        received.Set();
                    }
                };
                lock (baseLocks.GetOrAdd(device.serialNumber, serial => new object()))
                {
                    device.MailReceivedEvent += handler;
                    try
                    {
                        var mail = new byte[] { CfgRequestMail & 0xFF, CfgRequestMail >> 8, (byte)op, tag }.Concat(args).ToArray();
                        if (!device.Write(1, 0, mail))
                        {
                            return UsbCfgApiStatusType.API_DEVICE_NOACCESS;
                        }
                        if (!received.Wait(ResponseTimeout))
                        {
                            logger.Warn("No response from {0} to {1}", device.serialNumber, op);
                            return UsbCfgApiStatusType.API_NO_RESPONSE;
                        }
                    }
                    finally
                    {
                        device.MailReceivedEvent -= handler;
                    }
                }
            }
            answer = reply.Skip(5).ToArray();
            return (UsbCfgApiStatusType)reply[4];
        }

        public static string DeviceTypeVariantString(HsHid.HsHidDevice device)
        {
            return string.IsNullOrEmpty(device?.DevType) ? "Unknown device" : "ALVOVIK " + device.DevType;
        }

        /// <summary>The model number of a device type, e.g. ALVOVIK_7451 gives "7451"; no device gives "".</summary>
        public static string DeviceTypeString(ConfDeviceType deviceType)
        {
            if (deviceType == ConfDeviceType.NO_DEVICE)
            {
                return string.Empty;
            }
            return deviceType.ToString().Replace("ALVOVIK_", string.Empty);
        }

        private static string SpeakerphoneString(ConfSpeakerphoneType speakerphone)
        {
            return speakerphone == ConfSpeakerphoneType.NO_DEVICE ? string.Empty : speakerphone.ToString().Replace("GALDEVIA_", string.Empty);
        }

        /// <summary>Five BCD bytes (year, month, day, hour, minute), e.g. 25 12 13 09 30 gives "2025-12-13 09:30".</summary>
        public static string FirmwareBuilddateString(byte[] buildDate)
        {
            if (buildDate == null || buildDate.Length < 5)
            {
                return string.Empty;
            }
            return string.Format("20{0:X2}-{1:X2}-{2:X2} {3:X2}:{4:X2}", buildDate[0], buildDate[1], buildDate[2], buildDate[3], buildDate[4]);
        }
    }
}
