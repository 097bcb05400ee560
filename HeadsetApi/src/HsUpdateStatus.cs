/*
 * Handles the update-status exchange with one selected USB HID headset, with mail decoding and
 * building done by native functions in UpdateStatus.dll. HsSelectDevice must succeed first,
 * because it opens the device whose serial number matches and hooks OnMailFromHs to its mail
 * event. Each incoming mail is filtered by its first two bytes and decoded natively. A headset
 * command request is answered with a confirm mail before HsEvent is raised, a version mismatch is
 * answered with a reject mail, and a command reject from the headset is only logged. Both reply
 * paths get a mail size from native code, let it fill an unmanaged buffer, and write the copied
 * bytes to SelectedHidDevice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HeadsetApi
{
    public class HsUpdateStatus : HsCommunication
    {
        /// <summary>
        /// Set by SelectHidDevice and read by both send methods, which always write their replies
        /// to this device rather than to the device a mail came from.
        /// </summary>
        public HsHid.HsHidDevice? SelectedHidDevice;
        /// <summary>
        /// The HsEvt byte is a UsbUsApiCmdHsToSpType value narrowed by SendHsEvent.
        /// </summary>
        public delegate void HsEventDelegate(string serialNumber, byte HsEvt, uint callId);
        public event HsEventDelegate? HsEvent;
        /// <summary>
        /// Held in a field so the delegate stays reachable, and is not garbage-collected, while
        /// native code keeps it after SetLogCallBackFunction.
        /// </summary>
        private HsCommunication.LogCallbackType logCallbackInstance;

        public HsUpdateStatus()
        {
            logCallbackInstance = new LogCallbackType(HsCommunication.LoggingCallBackHandler);
        }

        /// <summary>
        /// Reads the mail type from the first two bytes in the machine's byte order and accepts
        /// only three types. Null input or fewer than two bytes returns false, so BitConverter
        /// never reads past the end.
        /// </summary>
        private bool IsThisMailForMe(byte[] data)
        {
            if (data == null)
            {
                return false;
            }

            if (data.Length < 2)
            {
                return false;
            }

            UsbUsApiMailType mailType = (UsbUsApiMailType)BitConverter.ToUInt16(data, 0);

            if (mailType ==
                    UsbUsApiMailType.PC_USB_US_API_COMMAND_REJ ||
                mailType ==
                    UsbUsApiMailType.PC_USB_US_API_INVALID_COMMAND ||
                mailType ==
                    UsbUsApiMailType.PC_USB_US_API_HS_COMMAND_REQ)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Native decoder that takes the raw mail and its length as one byte, and fills mailType,
        /// cmd, callId and err through the ref parameters; the return value reports whether
        /// decoding worked.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("UpdateStatus.dll", EntryPoint = "HsUpdateStatusCpp_HandleIncomingMail", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern UsbUsApiStatusType HsUpdateStatusCpp_HandleIncomingMail(string deviceId,
                                                                                      LogCallbackType handler,
                                                                                      byte[] data,
                                                                                      byte size,
                                                                                      ref UsbUsApiMailType mailType,
                                                                                      ref UsbUsApiCmdHsToSpType cmd,
                                                                                      ref uint callId,
                                                                                      ref UsbUsApiStatusType err);
        /// <summary>
        /// Runs for every mail the device raises; mails outside the three accepted types are
        /// dropped before any logging.
        /// </summary>
        private void OnMailFromHs(byte[] data, HsHid.HsHidDevice device)
        {
            if (!IsThisMailForMe(data))
            {
                return;
            }

            logger.Trace("Entering function OnMailFromHs: device = " + device.serialNumber);

            // These start values are what the switch sees for any field the native call leaves
            // unchanged.
            UsbUsApiMailType mailType = UsbUsApiMailType.PC_USB_US_API_INVALID_COMMAND;
            UsbUsApiCmdHsToSpType cmd = UsbUsApiCmdHsToSpType.MAX;
            uint callId = 0;

            // Convert.ToByte throws OverflowException above 255, so longer mails are discarded
            // here, before the length is narrowed to a byte for the native call.
            if (data.Length == 0 || data.Length > 255)
            {
                logger.Warn("Received invalid data on USB from device {0}. Data size is {1} - Discarding data", device.serialNumber, data.Length);
                return;
            }

            UsbUsApiStatusType commandType = UsbUsApiStatusType.SUCCESS;
            UsbUsApiStatusType ret = HsUpdateStatusCpp_HandleIncomingMail(device.serialNumber, logCallback, data, Convert.ToByte(data.Length), ref mailType, ref cmd, ref callId, ref commandType);
            // Only COMMAND_VERSION_NOT_SUPPORTED lets processing go on. A reject carrying
            // COMMAND_VERSION_UNKNOWN is sent for the decoded cmd, and the switch below still runs
            // on whatever mailType the decoder set. Any other failure ends the handler with no
            // reply and no exit trace.
            if (ret != UsbUsApiStatusType.SUCCESS)
            {
                if (ret == UsbUsApiStatusType.COMMAND_VERSION_NOT_SUPPORTED)
                {
                    UsbUsApiStatusType sendRejectRet = UsbUsApiStatusType.SUCCESS;
                    sendRejectRet = HsUpdateStatus_SendCommandReject(cmd, UsbUsApiErrType.COMMAND_VERSION_UNKNOWN);

                    if (sendRejectRet != UsbUsApiStatusType.SUCCESS)
                    {
                        logger.Error("Cannot send the command version unknown reject message to headset, {0}", sendRejectRet);
                    }
                }
                else
                {
                    return;
                }
            }

            // PC_USB_US_API_INVALID_COMMAND passes the filter but has no case here, so such a mail
            // only produces the trace lines.
            switch (mailType)
            {
                case UsbUsApiMailType.PC_USB_US_API_HS_COMMAND_REQ:
                {
                        UsbUsApiStatusType sendRet = UsbUsApiStatusType.SUCCESS;
                        // The confirm is sent before the event is raised, so subscribers run after
                        // the reply has gone out. A failed send is logged, but the event is still
                        // raised.
                        sendRet = HsUpdateStatus_SendCommandConfirm(cmd, UsbUsApiMailType.PC_USB_US_API_HS_COMMAND_CFM, callId);

                        if (sendRet != UsbUsApiStatusType.SUCCESS)
                        {
                            logger.Error("Cannot send the command version unknown reject message to headset, {0}", sendRet);
                        }

                        logger.Info("USB_US_API_HS_COMMAND_REQ-->{0} received from headset {1} ({2})", cmd, HsCommunication.DeviceTypeVariantString(device), device.serialNumber);

                        SendHsEvent(device.serialNumber, cmd, callId);

                    }
                    break;
                case UsbUsApiMailType.PC_USB_US_API_COMMAND_REJ:
                    // Count() equals data.Length, which the earlier check keeps at 255 or less, so
                    // the conversion cannot overflow.
                    var size = Convert.ToByte(data.Count());
                    HandleUsApiCmdRej(device, data, size, mailType, cmd, callId);
                    break;
            }
            logger.Trace("Leaving function OnMailFromHs");
        }

        /// <summary>
        /// Raises HsEvent with the command narrowed to its byte value; with no subscribers the
        /// null-conditional call does nothing.
        /// </summary>
        protected void SendHsEvent(string serialNumber, UsbUsApiCmdHsToSpType hsEvt, uint callId)
        {
            HsEvent?.Invoke(serialNumber, (byte)hsEvt, callId);
        }
        /// <summary>
        /// Size lookup for a confirm mail, keyed by mail type and command; it runs before
        /// GenerateCommandConfirmMail so the buffer can be sized.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("UpdateStatus.dll", EntryPoint = "HsUpdateStatusCpp_GetMailSize", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern UsbUsApiStatusType HsUpdateStatusCpp_GetMailSize(string deviceId, LogCallbackType handler, UsbUsApiMailType mailType, UsbUsApiCmdHsToSpType cmd, ref byte size);

        [System.Runtime.InteropServices.DllImport("UpdateStatus.dll", EntryPoint = "HsUpdateStatusCpp_GenerateCommandConfirmMail", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern UsbUsApiStatusType HsUpdateStatusCpp_GenerateCommandConfirmMail(string deviceId, LogCallbackType handler, UsbUsApiCmdHsToSpType cmd, UInt32 callId, IntPtr data, byte size);
        /// <summary>
        /// Builds and writes a confirm mail: get the size, allocate an unmanaged buffer, let native
        /// code fill it, copy it into a managed array and write it over HID. The native error comes
        /// back unchanged if the size lookup or generation fails; a zero size gives MAILSIZE_WRONG,
        /// and a failed HID write gives COMMAND_UNSUCCESSFULL. The mailType argument reaches only
        /// the size lookup and the logs, not the generator.
        /// </summary>
        private UsbUsApiStatusType HsUpdateStatus_SendCommandConfirm(UsbUsApiCmdHsToSpType cmd, UsbUsApiMailType mailType, UInt32 callId)
        {
            logger.Trace("Entering function HsUpdateStatus_SendCommandConfirm: cmd = " + cmd.ToString());

            UsbUsApiStatusType retVal = UsbUsApiStatusType.SUCCESS;
            byte mailSize = 0;

            logger.Trace("Using device with serial number: {0}", SelectedHidDevice.serialNumber);

            retVal = HsUpdateStatusCpp_GetMailSize(SelectedHidDevice.serialNumber, logCallback, mailType, cmd, ref mailSize);

            if (retVal != UsbUsApiStatusType.SUCCESS)
            {
                logger.Warn("Getting confirm mail size for mailType/cmd {0}/{1} failed with error {2}", mailType, cmd, retVal);
                return retVal;
            }

            if (mailSize == 0)
            {
                logger.Warn("Invalid confirm mail size for mailType/cmd {0}/{1}", mailType, cmd);
                return UsbUsApiStatusType.MAILSIZE_WRONG;
            }

            logger.Trace("Mailsize = " + mailSize.ToString());

            // The buffer is one byte larger than mailSize, while only mailSize bytes are passed to
            // the generator and copied back.
            IntPtr unmanagedPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(mailSize + 1);
            byte[] data = new byte[mailSize];

            retVal = HsUpdateStatusCpp_GenerateCommandConfirmMail(SelectedHidDevice.serialNumber, logCallback, cmd, callId, unmanagedPointer, mailSize);
            if (retVal == UsbUsApiStatusType.SUCCESS)
            {
                logger.Trace("CommandConfirmMail generated: " + retVal.ToString());
                // The unmanaged buffer is freed right after the copy and before the write, so the
                // write uses only the managed array; the else branch frees it when generation
                // fails.
                System.Runtime.InteropServices.Marshal.Copy(unmanagedPointer, data, 0, mailSize);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedPointer);

                if (SelectedHidDevice.Write(1, 2, data))
                {
                    string retMessage = "USB_US_API_HS_COMMAND_CFM-->" + cmd.ToString() +
                        " sent successfully to " +
                        HsCommunication.DeviceTypeVariantString(SelectedHidDevice) +
                        "(" +
                        SelectedHidDevice.serialNumber +
                        ")";

                    logger.Info(retMessage);
                }
                else
                {
                    logger.Error("USB_US_API_HS_COMMAND_CFM-->{0} not sent to {1} ({2})", cmd.ToString(), HsCommunication.DeviceTypeVariantString(SelectedHidDevice), SelectedHidDevice.serialNumber);
                    return UsbUsApiStatusType.COMMAND_UNSUCCESSFULL;
                }
            }
            else
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedPointer);
            }
            logger.Trace("Leaving function HsUpdateStatus_SendCommandConfirm: RetVal = " + retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Reject mails are sized by the error type alone, whereas confirm mails are sized by mail
        /// type and command.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("UpdateStatus.dll", EntryPoint = "HsUpdateStatusCpp_GenerateCommandRejectMail", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern UsbUsApiStatusType HsUpdateStatusCpp_GenerateCommandRejectMail(string deviceId, LogCallbackType handler, UsbUsApiCmdHsToSpType cmd, UsbUsApiErrType err, IntPtr data, byte size);

        [System.Runtime.InteropServices.DllImport("UpdateStatus.dll", EntryPoint = "HsUpdateStatusCpp_GetRejMailSize", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern UsbUsApiStatusType HsUpdateStatusCpp_GetRejMailSize(string deviceId, HsCommunication.LogCallbackType handler, UsbUsApiErrType err, ref byte size);
        /// <summary>
        /// Follows the same size, allocate, generate, copy and write sequence as the confirm path
        /// and returns the same status codes. It also prints the generation result to the console.
        /// </summary>
        private UsbUsApiStatusType HsUpdateStatus_SendCommandReject(UsbUsApiCmdHsToSpType cmd, UsbUsApiErrType err)
        {
            logger.Trace("Entering function HsUpdateStatus_SendCommandReject: cmd = " + cmd.ToString());
            UsbUsApiStatusType retVal = UsbUsApiStatusType.SUCCESS;
            byte mailSize = 0;

            logger.Trace("Using device with serial number: {0}", SelectedHidDevice.serialNumber);

            retVal = HsUpdateStatusCpp_GetRejMailSize(SelectedHidDevice.serialNumber, logCallback, err, ref mailSize);

            if (retVal != UsbUsApiStatusType.SUCCESS)
            {
                logger.Warn("Getting reject mail size for err/cmd {0}/{1} failed with error {2}", err, cmd, retVal);
                return retVal;
            }

            if (mailSize == 0)
            {
                logger.Warn("Invalid reject mail size for err/cmd {0}/{1}", err, cmd);
                return UsbUsApiStatusType.MAILSIZE_WRONG;
            }

            logger.Trace("Mailsize = " + mailSize.ToString());

            IntPtr unmanagedPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(mailSize + 1);
            byte[] data = new byte[mailSize];

            retVal = HsUpdateStatusCpp_GenerateCommandRejectMail(SelectedHidDevice.serialNumber, logCallback, cmd, err, unmanagedPointer, mailSize);
            if (retVal == UsbUsApiStatusType.SUCCESS)
            {
                logger.Trace("CommandRejectMail {0} generated: {1}", Enum.GetName(typeof(UsbUsApiErrType), err), Enum.GetName(typeof(UsbUsApiStatusType), retVal));
                Console.WriteLine("CommandRejectMail {0} generated: {1}", Enum.GetName(typeof(UsbUsApiErrType), err), Enum.GetName(typeof(UsbUsApiStatusType), retVal));
                System.Runtime.InteropServices.Marshal.Copy(unmanagedPointer, data, 0, mailSize);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedPointer);

                if (SelectedHidDevice.Write(1, 2, data))
                {
                    logger.Info("USB_US_API_SP_COMMAND_REJ-->{0} sent successfully to {1} ({2})", cmd.ToString(), HsCommunication.DeviceTypeVariantString(SelectedHidDevice), SelectedHidDevice.serialNumber);
                }
                else
                {
                    logger.Error("USB_US_API_SP_COMMAND_REJ-->{0} not sent to {1} ({2})", cmd.ToString(), HsCommunication.DeviceTypeVariantString(SelectedHidDevice), SelectedHidDevice.serialNumber);
                    return UsbUsApiStatusType.COMMAND_UNSUCCESSFULL;
                }
            }
            else
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedPointer);
            }
            logger.Trace("Leaving function HsUpdateStatus_SendCommandReject: RetVal = " + retVal.ToString());
            return retVal;
        }

        [System.Runtime.InteropServices.DllImport("UpdateStatus.dll", EntryPoint = "HsUpdateStatusCpp_GetErrorType", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern UsbUsApiStatusType HsUpdateStatusCpp_GetErrorType(string deviceId, HsCommunication.LogCallbackType handler, byte[] data, byte size, ref UsbUsApiErrType err);
        /// <summary>
        /// Asks the native side for the error type carried in the reject mail and only logs it,
        /// sending no reply. A failed lookup returns silently, and error types other than the three
        /// cases below are not logged.
        /// </summary>
        private void HandleUsApiCmdRej(HsHid.HsHidDevice device, byte[] data, byte size, UsbUsApiMailType mailType, UsbUsApiCmdHsToSpType cmd, UInt32 callId)
        {
            logger.Trace("Entering function HandleUsApiCmdRej: cmd = " + cmd.ToString() + " serialNumber = " + device.serialNumber);
            // MAX is only a start value until the native lookup fills err.
            UsbUsApiErrType err = UsbUsApiErrType.MAX;

            if (HsUpdateStatusCpp_GetErrorType(device.serialNumber, logCallback, data, size, ref err) != UsbUsApiStatusType.SUCCESS)
            {
                return;
            }

            switch (err)
            {
                case UsbUsApiErrType.UNEXPECTED_ERROR:
                    logger.Warn("USB_US_API_COMMAND_REJ-->UNEXPECTED_ERROR (Cmd: {2}) received from headset {0} ({1})", DeviceTypeVariantString(device), device.serialNumber, cmd); break;
                case UsbUsApiErrType.UNKNOWN_COMMAND:
                    logger.Warn("USB_US_API_COMMAND_REJ-->UNKNOWN_COMMAND (Cmd: {2}) received from headset {0} ({1})", DeviceTypeVariantString(device), device.serialNumber, cmd); break;
                case UsbUsApiErrType.COMMAND_VERSION_UNKNOWN:
                    logger.Info("USB_US_API_COMMAND_REJ-->COMMAND_VERSION_UNKNOWN (Cmd: {2}) received from headset {0} ({1})", DeviceTypeVariantString(device), device.serialNumber, cmd); break;
            }

            logger.Trace("Leaving function HandleCcApiCmdRej");
        }
        /// <summary>
        /// The mail handler is attached only after a successful select. The native log callback is
        /// then registered under the device's serial number, so native logging for that device goes
        /// through logCallbackInstance.
        /// </summary>
        public UsbCfgApiStatusType HsSelectDevice(HsCommunication.DeviceInfo Device)
        {
            // On success SelectHidDevice has already stored the new device in SelectedHidDevice,
            // so the lines below use it.
            var retVal = SelectHidDevice(Device);

            if (retVal == UsbCfgApiStatusType.SUCCESS)
            {
                SelectedHidDevice.MailReceivedEvent += OnMailFromHs;
                logger.Trace("Using device with serial number: {0}", SelectedHidDevice.serialNumber);
                SetLogCallBackFunction(SelectedHidDevice.serialNumber, logCallbackInstance);
            }
            return retVal;
        }

        /// <summary>
        /// Registers the callback in the native library under the given deviceId.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("UpdateStatus.dll", EntryPoint = "SetLogCallBackFunction", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void SetLogCallBackFunction(string deviceId, LogCallbackType handler);

        /// <summary>
        /// Closes any earlier selection first, then searches the compatible devices for a
        /// serial-number match. On NO_COMPATIBLE_DEVICES or CANNOT_FIND_DEVICE the field still
        /// holds the previous, now closed, device. On DEVICE_REMOVED it holds the new device that
        /// failed to initialize.
        /// </summary>
        private UsbCfgApiStatusType SelectHidDevice(HsCommunication.DeviceInfo Device)
        {
            if (SelectedHidDevice != null)
            {
                SelectedHidDevice.Close();
            }

            List<HsHid.HsHidDevice> devices = HsHid.HsHidMonitor.FindCompatibleHidDevices();

            if (devices.Count > 0)
            {

                // Find the first device matching this serial number
                HsHid.HsHidDevice? HidDevice = devices.Where(d => d.serialNumber.Equals(Device.SerialNumber)).FirstOrDefault();

                if (HidDevice == null)
                {
                    return UsbCfgApiStatusType.CANNOT_FIND_DEVICE;
                }

                SelectedHidDevice = HidDevice;

                // Initizlize USB communication
                // Might have been removed since the search was done
                if (!SelectedHidDevice.Initialize())
                {
                    logger.Warn("Could not initialize USB communication with device. It may have been removed.");
                    return UsbCfgApiStatusType.DEVICE_REMOVED;
                }
                else
                {
                    logger.Debug("Device selected for Update Status: {0}", SelectedHidDevice.serialNumber);
                    // The send-error handler is attached only after Initialize succeeds.
                    SelectedHidDevice.MailSendErrorEvent += UsbErrorCallback;

                    return UsbCfgApiStatusType.SUCCESS;
                }
            }
            else
            {
                return UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES;
            }
        }
    }
    /// <summary>
    /// Accepts or refuses a device by its two provider values, compared against fixed constants.
    /// </summary>
    internal static class HsBrandSettings
    {
        // Set to true if you want to allow connection to any device. Otherwise brand will be tested
        public static bool AllAllowed = false;

        /// <summary>
        /// Expected values; when AllAllowed is false, both must match for IsCompatible to accept a
        /// pair, unless both values are 255.
        /// </summary>
        const UInt32 MmiProvider = 182;

        const UInt32 SysProvider = 81;

        /// <summary>
        /// With AllAllowed true every pair passes. Otherwise a pair where both values are 255
        /// passes, and any other pair passes only if both equal the constants. For example (182,
        /// 81) and (255, 255) return true, while (182, 255) returns false.
        /// </summary>
        public static bool IsCompatible(uint mmiProvider, uint sysProvider)
        {
            if (!AllAllowed)
            {
                if ((255 == mmiProvider) && (255 == sysProvider))
                {
                    return true;
                }

                if (MmiProvider != mmiProvider || SysProvider != sysProvider)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
