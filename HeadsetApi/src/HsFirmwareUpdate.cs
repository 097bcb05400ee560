/*
 * Wraps a native firmware-update library and the HID mail channel of a selected device. Static
 * P/Invoke entry points expose the native library's update session, search paths and event
 * registration. HsSelectDevice opens the matching HID device and subscribes OnFwuMail to its
 * incoming mail. OnFwuMail decodes each mail's primitive and payload bytes, converts status codes
 * to FwuDeviceStatusType, and forwards them to handlers that raise StatusCallbackEvent or
 * ProgressCallbackEvent, calling StopUpdate once a device reports up to date. The two
 * GetDeviceUpdateProgressAndStatus overloads fold status and progress codes into one
 * FwuDeviceUpdateProgressAndStatus value for callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using HsHid;

namespace HeadsetApi
{
    public class HsFirmwareUpdate : HsCommunication
    {
        /// <summary>
        /// Holds the currently opened HID device. SelectFWUDevice closes the previous one before
        /// replacing it, and the field still points at the newly found device when that device's
        /// Initialize fails.
        /// </summary>
        public HsHidDevice SelectedFwuDevice;

        #region IMPORTED functions

        /// <summary>
        /// Each import binds by explicit entry point with Cdecl, so the C# names can differ from
        /// the exported ones. A missing DLL or export surfaces as DllNotFoundException or
        /// EntryPointNotFoundException on the first call, not at load time.
        /// </summary>
        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_Constructor", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 Constructor(String serialNumber);

        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_Destructor", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 Destructor();

        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_StartUpdate", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean StartUpdate();

        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_StopUpdate", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean StopUpdate();

        /// <summary>
        /// Private because the build time comes back through a raw pointer, which GetFileInfo
        /// wraps. The native side writes deviceName and deviceVariant into buffers sized by each
        /// StringBuilder's capacity, so callers must give them enough capacity beforehand.
        /// </summary>
        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_GetFileInfo", CallingConvention = CallingConvention.Cdecl)]
        private static extern Boolean FirmwareUpdate_GetFileInfo(String path, out UInt32 deviceId, StringBuilder deviceName, StringBuilder deviceVariant, IntPtr buildTime);

        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_AddPath", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean AddPath(String path, Boolean Enabled, Boolean AddToSetup);

        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_RemovePath", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean RemovePath(String path);

        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_RemoveAllPaths", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean RemoveAllPaths();

        /// <summary>
        /// The native library keeps these delegates only as raw function pointers. The caller must
        /// therefore hold references to the delegate instances for as long as callbacks can arrive;
        /// otherwise the garbage collector may reclaim them while native code still calls them.
        /// </summary>
        [DllImport("FirmwareUpdate.dll", EntryPoint = "FirmwareUpdate_RegisterForEvents", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean RegisterForEvents(
            [MarshalAs(UnmanagedType.FunctionPtr)]NotifyCallbackType notifyCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)]StatusCallbackType statusCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)]ProgressCallbackType progressCallback);

        #endregion

        #region Callback delegates

        /// <summary>
        /// StatusCallbackType and ProgressCallbackType also type the public events, so native
        /// callbacks and mail-driven notifications reach subscribers with the same signatures.
        /// </summary>
        public delegate void NotifyCallbackType(Boolean present);
        public delegate void StatusCallbackType(UInt16 deviceNr, FwuDeviceStatusType status);
        public delegate void ProgressCallbackType(UInt16 deviceNr, FwuDeviceProgressType progress, Byte percent);

        #endregion

        #region Events

        public event StatusCallbackType StatusCallbackEvent;
        public event ProgressCallbackType ProgressCallbackEvent;

        #endregion

        #region Mail handling functions

        /// <summary>
        /// Handles the fixed part's status indication. It only logs the values and ends the native
        /// update session when the status is up to date; unlike PPFwuStatusCode it raises no event.
        /// </summary>
        protected void FPFwuStatusInd(UInt16 busyDeviceNr, FwuDeviceStatusType status)
        {
            logger.Trace("Received API_FWU_STATUS_IND mail from fixed part");
            logger.Trace("Busy device: 0x{0:X2}, status {1}", busyDeviceNr, status);

            if (status == FwuDeviceStatusType.DS_UP_TO_DATE)
            {
                StopUpdate();
            }
        }


        /// <summary>
        /// StatusCallbackEvent is raised before StopUpdate, so subscribers see the final
        /// DS_UP_TO_DATE status before the native session is stopped. The null-conditional call
        /// skips the event when nobody has subscribed.
        /// </summary>
        protected void PPFwuStatusCode(UInt16 deviceNr, FwuDeviceStatusType status)
        {
            StatusCallbackEvent?.Invoke(deviceNr, status);

            if (status == FwuDeviceStatusType.DS_UP_TO_DATE)
            {
                StopUpdate();
            }
        }

        protected void PPFwuProgressCode(UInt16 deviceNr, FwuDeviceProgressType progress, Byte percent)
        {
            ProgressCallbackEvent?.Invoke(deviceNr, progress, percent);
        }

        /// <summary>
        /// Both DS_UPDATE_PENDING and DS_UPDATE_IN_PROGRESS yield UpdatePending, and DS_NO_DEVICE
        /// yields Restarting. Any other value, including a byte cast from mail data that has no
        /// named member, yields Unexpected.
        /// </summary>
        public static FwuDeviceUpdateProgressAndStatus GetDeviceUpdateProgressAndStatus(FwuDeviceStatusType Status)
        {
            switch (Status)
            {
                case FwuDeviceStatusType.DS_UP_TO_DATE:
                    return FwuDeviceUpdateProgressAndStatus.UpToDate;

                case FwuDeviceStatusType.DS_NO_FILES_FOUND:
                    return FwuDeviceUpdateProgressAndStatus.NoFilesFound;

                case FwuDeviceStatusType.DS_NO_FILES_MATCHING:
                    return FwuDeviceUpdateProgressAndStatus.NoFilesMatching;

                case FwuDeviceStatusType.DS_UPDATE_PENDING:
                    return FwuDeviceUpdateProgressAndStatus.UpdatePending;

                case FwuDeviceStatusType.DS_UPDATE_IN_PROGRESS:
                    return FwuDeviceUpdateProgressAndStatus.UpdatePending;

                case FwuDeviceStatusType.DS_NO_DEVICE:
                    return FwuDeviceUpdateProgressAndStatus.Restarting;

                case FwuDeviceStatusType.DS_NO_RESPONSE:
                    return FwuDeviceUpdateProgressAndStatus.NoResponse;

                case FwuDeviceStatusType.DS_UNKNOWN:
                    return FwuDeviceUpdateProgressAndStatus.Unknown;

                case FwuDeviceStatusType.DS_NO_CAPABILITY:
                    return FwuDeviceUpdateProgressAndStatus.NoCapability;

                case FwuDeviceStatusType.DS_BLOCKED:
                    return FwuDeviceUpdateProgressAndStatus.Blocked;

                case FwuDeviceStatusType.DS_CONFIG_ERROR:
                    return FwuDeviceUpdateProgressAndStatus.ConfigurationError;
            }
            return FwuDeviceUpdateProgressAndStatus.Unexpected;
        }

        /// <summary>
        /// Each of the four progress phases maps to its own result; any other value, such as an
        /// unnamed byte cast in OnFwuMail, yields Unexpected.
        /// </summary>
        public static FwuDeviceUpdateProgressAndStatus GetDeviceUpdateProgressAndStatus(FwuDeviceProgressType Progress)
        {
            switch (Progress)
            {
                case FwuDeviceProgressType.PS_CHECKING:
                    return FwuDeviceUpdateProgressAndStatus.Checking;

                case FwuDeviceProgressType.PS_WRITING:
                    return FwuDeviceUpdateProgressAndStatus.Writing;

                case FwuDeviceProgressType.PS_VERIFYING:
                    return FwuDeviceUpdateProgressAndStatus.Verifying;

                case FwuDeviceProgressType.PS_ERASING:
                    return FwuDeviceUpdateProgressAndStatus.Erasing;
            }
            return FwuDeviceUpdateProgressAndStatus.Unexpected;
        }

        /// <summary>
        /// Reads the fixed part's status byte as RsStatusType. RSS_SUCCESS counts as up to date,
        /// which makes FPFwuStatusInd stop the update. Unlisted bytes fall back to DS_UNKNOWN
        /// instead of raising an error.
        /// </summary>
        private static FwuDeviceStatusType RsStatusToFwuDeviceStatus(Byte status)
        {
            switch ((RsStatusType)status)
            {
                case RsStatusType.RSS_SUCCESS:
                    return FwuDeviceStatusType.DS_UP_TO_DATE;

                case RsStatusType.RSS_BAD_ARGUMENTS:
                    return FwuDeviceStatusType.DS_CONFIG_ERROR;

                case RsStatusType.RSS_NO_DEVICE:
                    return FwuDeviceStatusType.DS_NO_DEVICE;

                case RsStatusType.RSS_NOT_READY:
                    return FwuDeviceStatusType.DS_NO_RESPONSE;

                case RsStatusType.RSS_PENDING:
                    return FwuDeviceStatusType.DS_UPDATE_PENDING;

                case RsStatusType.RSS_BUSY:
                    return FwuDeviceStatusType.DS_UPDATE_IN_PROGRESS;

                case RsStatusType.RSS_NO_CAPABILITY:
                    return FwuDeviceStatusType.DS_NO_CAPABILITY;

                case RsStatusType.RSS_UNKNOWN:
                    return FwuDeviceStatusType.DS_UNKNOWN;

                case RsStatusType.RSS_BLOCKED:
                    return FwuDeviceStatusType.DS_BLOCKED;
            }
            return FwuDeviceStatusType.DS_UNKNOWN;
        }

        /// <summary>
        /// Closes any earlier selection, enumerates compatible HID devices, takes the first one
        /// whose serial number matches, initializes it and subscribes UsbErrorCallback to its send
        /// errors. No devices, no match and a failed initialization each return a different status.
        /// </summary>
        private UsbCfgApiStatusType SelectFWUDevice(DeviceInfo Device)
        {
            logger.Trace("Entering function SelectFWUDevice: Device.SerialNumber = " + Device.SerialNumber);
            if (SelectedFwuDevice != null)
            {
                SelectedFwuDevice.Close();
            }

            List<HsHidDevice> Devices = HsHidMonitor.FindCompatibleHidDevices();
            if (Devices.Count <= 0)
            {
                logger.Trace("Leaving function SelectFWUDevice, returning NO_COMPATIBLE_DEVICES");
                return UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES;
            }

            // String Equals is an exact, case-sensitive comparison. If several devices report the
            // same serial number, the first in enumeration order is chosen.
            HsHidDevice FirmwareUpdateDevice = Devices
                .Where(d => d.serialNumber.Equals(Device.SerialNumber))
                .FirstOrDefault();
            
            if (FirmwareUpdateDevice == null)
            {
                logger.Trace("Leaving function SelectFWUDevice, returning CANNOT_FIND_DEVICE");
                return UsbCfgApiStatusType.CANNOT_FIND_DEVICE;
            }

            SelectedFwuDevice = FirmwareUpdateDevice;

            if (!SelectedFwuDevice.Initialize())
            {
                logger.Warn("Could not initialize USB communication with device. It may have been removed.");
                return UsbCfgApiStatusType.DEVICE_REMOVED;
            }
            
            logger.Debug("Device selected for FWU: {0}", SelectedFwuDevice.serialNumber);

            SelectedFwuDevice.MailSendErrorEvent += UsbErrorCallback;
            logger.Trace("Leaving function SelectFWUDevice, returning SUCCESS");
            return UsbCfgApiStatusType.SUCCESS;
        }

        /// <summary>
        /// OnFwuMail is attached only after a successful selection. This is what routes the
        /// device's incoming mail into the firmware-update decoding below.
        /// </summary>
        public UsbCfgApiStatusType HsSelectDevice(DeviceInfo Device)
        {
            UsbCfgApiStatusType status = SelectFWUDevice(Device);
            if (status == UsbCfgApiStatusType.SUCCESS)
            {
                SelectedFwuDevice.MailReceivedEvent += OnFwuMail;
            }

            return status;
        }



        private void OnFwuMail(byte[] data, HsHidDevice device)
        {
            // The first two bytes form a little-endian 16-bit primitive. For example, data[0]=0x05
            // and data[1]=0x01 give 0x0105. Primitives not listed fall through the switch with no
            // action.
            FwuMailPrimitiveType Primitive = (FwuMailPrimitiveType)(UInt16)(data[0] + (data[1] << 8));
            Console.WriteLine("FWU mail received with primitive: " + Primitive.ToString());

            switch (Primitive)
            {
                case FwuMailPrimitiveType.FP_TO_PC_API_FWU_COMPLETE_IND:
                    {
                        logger.Trace("Received API_FWU_COMPLETE_IND mail from fixed part");

                        // Empty mail, not needed for processing
                    }
                    break;

                case FwuMailPrimitiveType.FP_TO_PC_API_FWU_STATUS_IND:
                    {
                        // Byte 2 is the busy device number and byte 4 the status in RsStatusType
                        // form; byte 3 is not read. Mails shorter than five bytes are ignored
                        // silently.
                        if (data.Length >= 5)
                        {
                            UInt16 busyDeviceNr = data[2];
                            FwuDeviceStatusType status = RsStatusToFwuDeviceStatus(data[4]);
                            FPFwuStatusInd(busyDeviceNr, status);
                        }
                    }
                    break;

                case FwuMailPrimitiveType.BASE_TO_PC_FWU_PP_STATUS:
                    {
                        if (data.Length >= 4)
                        {
                            UInt16 deviceNr = data[2];
                            // This byte already holds an FwuDeviceStatusType value and is cast
                            // directly, without the RsStatusType translation used for the
                            // fixed-part indication.
                            FwuDeviceStatusType status = (FwuDeviceStatusType)data[3];
                            PPFwuStatusCode(deviceNr, status);
                        }                       
                    }
                    break;

                case FwuMailPrimitiveType.BASE_TO_PC_FWU_PP_PROGRESS:
                    {
                        // Byte 3 carries the progress phase and byte 4 the percentage, which is
                        // passed on unchanged without a range check.
                        if (data.Length >= 5)
                        {
                            UInt16 deviceNr = data[2];
                            FwuDeviceProgressType progress = (FwuDeviceProgressType)data[3];
                            Byte percent = data[4];
                            PPFwuProgressCode(deviceNr, progress, percent);
                        }
                    }
                    break;
            }
        }



        #endregion
       
        /// <summary>
        /// Allocates a 5-byte unmanaged buffer for the native call to fill, copies it into a new
        /// managed array, then frees it. buildTime always has exactly 5 bytes, and they are copied
        /// even when the native call returns false.
        /// </summary>
        public static Boolean GetFileInfo(String path, out UInt32 deviceId, StringBuilder deviceName, StringBuilder deviceVariant, out Byte[] buildTime)
        {
            buildTime = new Byte[5];
            IntPtr buildTimePtr = Marshal.AllocHGlobal(5);
            Boolean bRetVal = FirmwareUpdate_GetFileInfo(path, out deviceId, deviceName, deviceVariant, buildTimePtr);
            Marshal.Copy(buildTimePtr, buildTime, 0, 5);
            Marshal.FreeHGlobal(buildTimePtr);
            return bRetVal;
        }
    }
}   
