/*
 * Wraps the native CallControl.dll to build and decode the call-control mails exchanged with a HID
 * headset. HsSelectDevice picks a headset by serial number, opens it, attaches OnMailFromHs to its
 * incoming mail and registers the log callback with the native side. Each outgoing command
 * (RingOn, Hold, Ping and the rest) goes through SendCallControlIndication. That method asks the
 * native side for the mail size, has it fill an unmanaged buffer, copies the buffer into a managed
 * array and writes it to SelectedCCDevice. Incoming mail is filtered by type, decoded natively and
 * raised to subscribers as HsEvent; a COMMAND_VERSION_UNKNOWN reject instead makes the class
 * resend the same command. HsSelectDevice must succeed before any command is sent, because the
 * send path dereferences SelectedCCDevice.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace HeadsetApi
{
    public class HsCallControl : HsCommunication
    {
        /// <summary>
        /// hsEvt carries the raw command byte: read it as UsbCcApiCmdSpToHsType for CMD_RESPONSE
        /// and CMD_REJECT events, and as UsbCcApiCmdHsToSpType for MMI_REQUEST_FROM_HS.
        /// </summary>
        public delegate void HsEvtDelegate(string serialNumber, UsbCcApiCallBackType callBack, byte HsEvt, uint callId);
        public event HsEvtDelegate HsEvent;
        /// <summary>
        /// Set only by SelectCCDevice, and assigned before Initialize runs, so after a
        /// DEVICE_REMOVED result it still holds the device that failed to initialize.
        /// </summary>
        public HsHid.HsHidDevice SelectedCCDevice;
        /// <summary>
        /// Only this field is handed to SetLogCallBackFunction; the other native calls in this
        /// class pass HsCommunication.logCallback.
        /// </summary>
        private LogCallbackType logCallbackInstance;

        public HsCallControl()
        {
            //Fix to make sure the delegates are not collected by the garbage collector
            logCallbackInstance = LoggingCallBackHandler;
        }

        /// <summary>
        /// Fills mailType, cmd and callId from a raw mail through its ref parameters; the length
        /// goes in as a byte, so a mail longer than 255 bytes cannot be passed.
        /// </summary>
        [DllImport("CallControl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbCcApiStatusType HsCallControlCpp_HandleIncomingMail(String deviceId, LogCallbackType handler, byte[] data, byte size, ref UsbCcApiMailType mailType, ref byte cmd, ref uint callId, ref UsbCcApiStatusType err);

        /// <summary>
        /// The size it reports sets both the unmanaged buffer and the managed array in
        /// SendCallControlIndication, and a reported size of 0 is rejected there as MAILSIZE_WRONG.
        /// </summary>
        [DllImport("CallControl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbCcApiStatusType HsCallControlCpp_GetMailSize(String deviceId, LogCallbackType handler, UsbCcApiMailType mailType, UsbCcApiCmdSpToHsType cmd, ref byte size);

        [DllImport("CallControl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbCcApiStatusType HsCallControlCpp_GetRejMailSize(String deviceId, LogCallbackType handler, UsbCcApiErrType err, ref byte size);

        [DllImport("CallControl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbCcApiStatusType HsCallControlCpp_GenerateCommandIndicationMail(String deviceId, LogCallbackType handler, UsbCcApiCmdSpToHsType cmd, IntPtr data, byte size);

        [DllImport("CallControl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbCcApiStatusType HsCallControlCpp_GenerateCcCommandIndicationMail(String deviceId, LogCallbackType handler, UsbCcApiCmdSpToHsType cmd, IntPtr data, byte size, uint callId);

        /// <summary>
        /// Extracts the error code from a received reject mail; HandleCcApiCmdRej acts on that
        /// code.
        /// </summary>
        [DllImport("CallControl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbCcApiStatusType HsCallControlCpp_GetErrorType(String deviceId, LogCallbackType handler, byte[] data, byte size, ref UsbCcApiErrType err);

        [DllImport("CallControl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbCcApiStatusType HsCallControlCpp_GenerateCommandRejectMail(String deviceId, LogCallbackType handler, UsbCcApiCmdHsToSpType cmd, UsbCcApiErrType err, IntPtr data, byte size);

        /// <summary>
        /// Registers a log callback for one serial number; the native side keeps the delegate, so
        /// the managed instance must stay reachable.
        /// </summary>
        [DllImport("CallControl.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetLogCallBackFunction(String deviceId, HsCommunication.LogCallbackType handler);

        /// <summary>
        /// Maps a rejected command back to the matching public method with the same callId, so a
        /// fresh indication is generated natively and written again. MUSIC_ON, MUSIC_PAUSED,
        /// MUSIC_OFF and any unlisted value do nothing, and the status returned by the resend is
        /// discarded.
        /// </summary>
        private void ResendCcApiCmdInd(UsbCcApiCmdSpToHsType cmd, UInt32 callId)
        {
            logger.Trace("Entering function ResendCcApiCmdInd: cmd = " + cmd.ToString() + " callId = " + callId.ToString());
            switch (cmd)
            {
                case UsbCcApiCmdSpToHsType.RING_ON:
                    this.RingOn(callId);
                    break;
                case UsbCcApiCmdSpToHsType.RING_OFF:
                    this.RingOff(callId);
                    break;
                case UsbCcApiCmdSpToHsType.HOOK_ON:
                    this.HookOn(callId);
                    break;
                case UsbCcApiCmdSpToHsType.HOOK_OFF:
                    this.HookOff(callId);
                    break;
                case UsbCcApiCmdSpToHsType.MUTE_ON:
                    this.MuteOn(callId);
                    break;
                case UsbCcApiCmdSpToHsType.MUTE_OFF:
                    this.MuteOff(callId);
                    break;
                case UsbCcApiCmdSpToHsType.HOLD_ON:
                    this.Hold(callId);
                    break;
                case UsbCcApiCmdSpToHsType.HOLD_OFF:
                    this.Retrieve(callId);
                    break;
                case UsbCcApiCmdSpToHsType.MUSIC_ON:
                    break;
                case UsbCcApiCmdSpToHsType.MUSIC_PAUSED:
                    break;
                case UsbCcApiCmdSpToHsType.MUSIC_OFF:
                    break;
            }
            logger.Trace("Leaving function ResendCcApiCmdInd");
        }

        /// <summary>
        /// err starts as MAX, so it only changes if the native call succeeds. If decoding fails,
        /// the method returns without raising an event.
        /// </summary>
        private void HandleCcApiCmdRej(HsHid.HsHidDevice device, byte[] data, byte size, UsbCcApiMailType mailType, UsbCcApiCmdSpToHsType cmd, uint callId)
        {
            UsbCcApiStatusType retVal = UsbCcApiStatusType.SUCCESS;
            UsbCcApiErrType err = UsbCcApiErrType.MAX;

            logger.Trace("Entering function HandleCcApiCmdRej: cmd = " + cmd.ToString() + " serialNumber = " + device.serialNumber);

            retVal = HsCallControlCpp_GetErrorType(device.serialNumber, logCallback, data, size, ref err);
            if (retVal != UsbCcApiStatusType.SUCCESS)
            {
                //No point in logging here, a warning is logged inside the native dll
                return;
            }

            // UNEXPECTED_ERROR and UNKNOWN_COMMAND raise CMD_REJECT with the command byte and
            // callId. COMMAND_VERSION_UNKNOWN resends the command without raising an event. Any
            // other code is ignored silently.
            switch (err)
            {
                case UsbCcApiErrType.UNEXPECTED_ERROR:
                    logger.Warn("USB_CC_API_COMMAND_REJ-->UNEXPECTED_ERROR (Cmd: {2}) received from headset {0} ({1})", DeviceTypeVariantString(device), device.serialNumber, cmd);
                    SendHsEvent(device.serialNumber, UsbCcApiCallBackType.CMD_REJECT, (byte)cmd, callId);
                    break;
                case UsbCcApiErrType.UNKNOWN_COMMAND:
                    logger.Warn("USB_CC_API_COMMAND_REJ-->UNKNOWN_COMMAND (Cmd: {2}) received from headset {0} ({1})", DeviceTypeVariantString(device), device.serialNumber, cmd);
                    SendHsEvent(device.serialNumber, UsbCcApiCallBackType.CMD_REJECT, (byte)cmd, callId);
                    break;
                case UsbCcApiErrType.COMMAND_VERSION_UNKNOWN:
                    logger.Info("USB_CC_API_COMMAND_REJ-->COMMAND_VERSION_UNKNOWN (Cmd: {2}) received from headset {0} ({1}), resending command using older version", DeviceTypeVariantString(device), device.serialNumber, cmd);
                    this.ResendCcApiCmdInd(cmd, callId);
                    break;
            }

            logger.Trace("Leaving function HandleCcApiCmdRej");
        }

        /// <summary>
        /// Builds and writes a reject mail to SelectedDevice rather than SelectedCCDevice. It
        /// returns the size-query status on failure, MAILSIZE_WRONG for size 0, the generator's
        /// status if generation fails (nothing is written then), COMMAND_UNSUCCESSFULL if the write
        /// fails, and otherwise SUCCESS.
        /// </summary>
        private UsbCcApiStatusType HsCallControl_SendCommandReject(UsbCcApiCmdHsToSpType cmd, UsbCcApiErrType err)
        {
            logger.Trace("Entering function HsCallControl_SendCommandReject: cmd = " + cmd.ToString());
            UsbCcApiStatusType retVal = UsbCcApiStatusType.SUCCESS;
            byte size = 0;
            byte[] dataToSend;

            logger.Trace("Using device with serial number: {0}", SelectedDevice.serialNumber);
            retVal = HsCallControlCpp_GetRejMailSize(SelectedDevice.serialNumber, logCallback, err, ref size);
            if (retVal != UsbCcApiStatusType.SUCCESS)
            {
                logger.Warn("Getting reject mail size for err/cmd {0}/{1} failed with error {2}", err, cmd, retVal);
                return retVal;
            }
            if (size == 0)
            {
                logger.Warn("Invalid reject mail size for err/cmd {0}/{1}",err, cmd);
                return UsbCcApiStatusType.MAILSIZE_WRONG;
            }
            logger.Trace("Mailsize = " + size.ToString());
            // The buffer is one byte larger than the mail size the native side reported, and only
            // size bytes are copied out. It is freed whether or not the mail is generated.
            IntPtr dataPointer = Marshal.AllocHGlobal(size + 1);
            dataToSend = new byte[size];

            retVal = HsCallControlCpp_GenerateCommandRejectMail(SelectedDevice.serialNumber, logCallback, cmd, err, dataPointer, size);
            if (retVal == UsbCcApiStatusType.SUCCESS)
            {
                logger.Trace("CommandRejectMail {0} generated: {1}", Enum.GetName(typeof(UsbCcApiErrType), err), Enum.GetName(typeof(UsbCcApiStatusType), retVal));
                Console.WriteLine("CommandRejectMail {0} generated: {1}", Enum.GetName(typeof(UsbCcApiErrType), err), Enum.GetName(typeof(UsbCcApiStatusType), retVal));
                Marshal.Copy(dataPointer, dataToSend, 0, size);
                Marshal.FreeHGlobal(dataPointer);

                // The unmanaged buffer is already freed at this point, so a failed write returns
                // early without leaking it.
                if (SelectedDevice.Write(1, 1, dataToSend))
                {
                    logger.Info("USB_CC_API_SP_COMMAND_REJ-->{0} sent successfully to {1} ({2})", cmd.ToString(), DeviceTypeVariantString(SelectedDevice), SelectedDevice.serialNumber);
                }
                else
                {
                    logger.Error("USB_CC_API_SP_COMMAND_REJ-->{0} not sent to {1} ({2})", cmd.ToString(), DeviceTypeVariantString(SelectedDevice), SelectedDevice.serialNumber);
                    return UsbCcApiStatusType.COMMAND_UNSUCCESSFULL;
                }
            }
            else
            {
                Marshal.FreeHGlobal(dataPointer);
            }

            logger.Trace("Leaving function HsCallControl_SendCommandReject: RetVal = " + retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Accepts only mails whose first two bytes, read as a UInt16 in the machine's byte order,
        /// fall within PC_USB_CC_API_MIN_COMMAND..PC_USB_CC_API_MAX_COMMAND inclusive. The length
        /// check stops BitConverter from throwing on a null, empty or one-byte array.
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
            var mailType = (UsbCcApiMailType)BitConverter.ToUInt16(data, 0);
            if (mailType >= UsbCcApiMailType.PC_USB_CC_API_MIN_COMMAND && mailType <= UsbCcApiMailType.PC_USB_CC_API_MAX_COMMAND)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handler for the device's MailReceivedEvent, attached in HsSelectDevice; the device
        /// argument identifies which headset sent the mail.
        /// </summary>
        private void OnMailFromHs(byte[] data, HsHid.HsHidDevice device)
        {
            if (!IsThisMailForMe(data))
            {
                //Not my cup of tea!!
                return;
            }

            logger.Trace("Entering function OnMailFromHs: device = " + device.serialNumber);

            UsbCcApiMailType mailType = UsbCcApiMailType.PC_USB_CC_API_INVALID_COMMAND;
            Byte cmd = 0xff;
            UInt32 callId = 0;

            // The 255-byte limit keeps Convert.ToByte below from throwing OverflowException. For
            // example, a 300-byte mail is logged and dropped here instead.
            if (data.Length == 0 || data.Length > 255)
            {
                //Not needed to SendHsHelperEvent() since this will never happen without a firmware error.
                logger.Warn("Received invalid data on USB from device {0}. Data size is {1} - Discarding data", device.serialNumber, data.Length);
                return;
            }

            UsbCcApiStatusType err = UsbCcApiStatusType.SUCCESS;
            UsbCcApiStatusType retVal = HsCallControlCpp_HandleIncomingMail(device.serialNumber, HsCommunication.logCallback, data, Convert.ToByte(data.Length), ref mailType, ref cmd, ref callId, ref err);

            // On COMMAND_VERSION_NOT_SUPPORTED a COMMAND_VERSION_UNKNOWN reject goes back to the
            // headset, and processing then continues into the switch with whatever mailType the
            // native call left. Any other failure stops here.
            if (retVal != UsbCcApiStatusType.SUCCESS)
            {
                if (retVal == UsbCcApiStatusType.COMMAND_VERSION_NOT_SUPPORTED)
                {
                    UsbCcApiStatusType sendRejectRet = UsbCcApiStatusType.SUCCESS;
                    sendRejectRet = HsCallControl_SendCommandReject((UsbCcApiCmdHsToSpType)cmd, UsbCcApiErrType.COMMAND_VERSION_UNKNOWN);
                    if (sendRejectRet != UsbCcApiStatusType.SUCCESS)
                    {
                        logger.Error("Cannot send the command version unknown reject message to headset, {0}", sendRejectRet);
                    }
                }
                else
                {
                    //No point in logging here, a warning is logged inside the native dll
                    return;
                }
            }

            // mailType starts as PC_USB_CC_API_INVALID_COMMAND, so a value the native side leaves
            // unset ends in default and is dropped. Responses become CMD_RESPONSE events, headset
            // requests become MMI_REQUEST_FROM_HS events, and rejects are passed to
            // HandleCcApiCmdRej.
            switch (mailType)
            {
                case UsbCcApiMailType.PC_USB_CC_API_SP_COMMAND_RES:
                    {
                        logger.Info("USB_CC_API_SP_COMMAND_RES-->{0} received from headset {1} ({2})", (UsbCcApiCmdSpToHsType)cmd, DeviceTypeVariantString(device), device.serialNumber);
                        SendHsEvent(device.serialNumber, UsbCcApiCallBackType.CMD_RESPONSE , cmd, callId);
                    }
                    break;
                case UsbCcApiMailType.PC_USB_CC_API_HS_COMMAND_REQ:
                    {
                        logger.Info("USB_CC_API_SP_COMMAND_REQ-->{0} received from headset {1} ({2})", (UsbCcApiCmdHsToSpType)cmd, DeviceTypeVariantString(device), device.serialNumber);
                        SendHsEvent(device.serialNumber, UsbCcApiCallBackType.MMI_REQUEST_FROM_HS, cmd, callId);
                    }
                    break;
                // data.Count() equals data.Length here, which the earlier check keeps within
                // 1..255, so the byte conversion cannot overflow.
                case UsbCcApiMailType.PC_USB_CC_API_COMMAND_REJ:
                    {
                        //No point in sending HsEvent here, since a specific event is send from HandleCcApiCmdRej()
                        HandleCcApiCmdRej(device, data, Convert.ToByte(data.Count()), mailType, (UsbCcApiCmdSpToHsType)cmd, callId);
                    }
                    break;
                default:
                    break;
            }

            logger.Trace("Leaving function OnMailFromHs");
        }
        /// <summary>
        /// With no subscribers nothing happens. Otherwise handlers run synchronously on the thread
        /// that called this method, which for incoming mail is the thread raising
        /// MailReceivedEvent.
        /// </summary>
        protected void SendHsEvent(string serialNumber, UsbCcApiCallBackType callBack, byte hsEvt, uint callId)
        {
            HsEvent?.Invoke(serialNumber, callBack, hsEvt, callId);
        }

        /// <summary>
        /// The previous device is closed first. If no match is then found, SelectedCCDevice still
        /// refers to the closed device.
        /// </summary>
        private UsbCfgApiStatusType SelectCCDevice(DeviceInfo Device)
        {
            if (SelectedCCDevice != null)
            {
                SelectedCCDevice.Close();
            }

            List<HsHid.HsHidDevice> devices = HsHid.HsHidMonitor.FindCompatibleHidDevices();

            if (devices.Count <= 0)
            {
                return UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES;
            }

            // Matches by ordinal, case-sensitive serial number equality; if two devices share a
            // serial, the first one in the list wins.
            var device = devices.Where(d => d.serialNumber.Equals(Device.SerialNumber)).FirstOrDefault();

            if (device == null)
            {
                return UsbCfgApiStatusType.CANNOT_FIND_DEVICE; ;
            }

            SelectedCCDevice = device;

            // The field is assigned before Initialize, so other methods see the new device even
            // when initialization fails.
            if (!SelectedCCDevice.Initialize())
            {
                logger.Warn("Could not initialize USB communication with device. It may have been removed.");
                return UsbCfgApiStatusType.DEVICE_REMOVED;
            }

            logger.Debug("Device selected for call-control: {0}", SelectedCCDevice.serialNumber);
            // Mail send errors are subscribed only after a successful Initialize.
            SelectedCCDevice.MailSendErrorEvent += UsbErrorCallback;

            return UsbCfgApiStatusType.SUCCESS;
        }

        /// <summary>
        /// Devices is always assigned from FindDevices. An empty list yields NO_COMPATIBLE_DEVICES;
        /// any other count yields SUCCESS.
        /// </summary>
        public static UsbCfgApiStatusType FindCompatibleDevices(out List<DeviceInfo> Devices)
        {
            Devices = HsCommunication.FindDevices();

            if (Devices.Count == 0)
            {
                return UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES;
            }

            return UsbCfgApiStatusType.SUCCESS;
        }

        /// <summary>
        /// The mail handler and the native log callback are attached only when selection returns
        /// SUCCESS. On failure the status is passed through and nothing is subscribed.
        /// </summary>
        public UsbCfgApiStatusType HsSelectDevice(DeviceInfo Device)
        {
            UsbCfgApiStatusType retVal = SelectCCDevice(Device);

            if (retVal == UsbCfgApiStatusType.SUCCESS)
            {
                SelectedCCDevice.MailReceivedEvent += OnMailFromHs;
                logger.Trace("Using device with serial number: {0}", SelectedCCDevice.serialNumber);
                // logCallbackInstance is passed here rather than a new delegate, so the pointer the native
                // side keeps stays valid; it is the instance created once in the constructor.
                SetLogCallBackFunction(SelectedCCDevice.serialNumber, logCallbackInstance);
            }
            return retVal;
        }

        /// <summary>
        /// Requires a selected device and builds a PC_USB_CC_API_SP_COMMAND_IND mail. It returns
        /// the size-query status on failure, MAILSIZE_WRONG for size 0, the generator's status if
        /// generation fails, COMMAND_UNSUCCESSFULL if the write fails, and otherwise SUCCESS.
        /// </summary>
        private UsbCcApiStatusType SendCallControlIndication(UInt32 callId, UsbCcApiCmdSpToHsType cmd)
        {
            UsbCcApiStatusType retVal = UsbCcApiStatusType.SUCCESS;

            logger.Trace("Entering function SendCallControlIndication: cmd = " + cmd.ToString() + " callId = " + callId.ToString());

            byte size = 0;
            byte[] dataToSend;

            logger.Trace("Using device with serial number: {0}", SelectedCCDevice.serialNumber);
            retVal = HsCallControlCpp_GetMailSize(SelectedCCDevice.serialNumber, logCallback, UsbCcApiMailType.PC_USB_CC_API_SP_COMMAND_IND, cmd, ref size);
            if (retVal != UsbCcApiStatusType.SUCCESS)
            {
                logger.Warn("Getting mail size for cmd {0} failed with error {1}", cmd, retVal);
                return retVal;
            }
            if (size == 0)
            {
                logger.Warn("Invalid mail size for cmd {0}", cmd);
                return UsbCcApiStatusType.MAILSIZE_WRONG;
            }
            logger.Trace("Mailsize = " + size.ToString());
            // This follows the same pattern as the reject mail: the buffer holds size + 1 bytes,
            // size bytes are copied into dataToSend, and the buffer is freed either way.
            IntPtr dataPointer = Marshal.AllocHGlobal(size + 1);
            dataToSend = new byte[size];

            // callId is embedded by the native generator; music commands and Ping pass 0.
            retVal = HsCallControlCpp_GenerateCcCommandIndicationMail(SelectedCCDevice.serialNumber, logCallback, cmd, dataPointer, size, callId);
            if (retVal == UsbCcApiStatusType.SUCCESS)
            {
                logger.Trace("CommandIndicationMail generated: " + retVal.ToString());
                Marshal.Copy(dataPointer, dataToSend, 0, size);
                Marshal.FreeHGlobal(dataPointer);

                // Uses the same Write arguments as the reject path. A false result turns into
                // COMMAND_UNSUCCESSFULL after the buffer has been freed.
                if (SelectedCCDevice.Write(1, 1, dataToSend))
                {
                    string message = "USB_CC_API_SP_COMMAND_IND-->" + cmd.ToString() + " sent successfully to " + DeviceTypeVariantString(SelectedCCDevice) + "(" + SelectedCCDevice.serialNumber + ")";
                    // PING is logged at Trace and every other command at Info, so repeated pings
                    // stay out of Info-level logs.
                    if (cmd == UsbCcApiCmdSpToHsType.PING)
                    {
                        logger.Trace(message);
                    }
                    else
                    {
                        logger.Info(message);
                    }
                    
                }
                else
                {
                    logger.Error("USB_CC_API_SP_COMMAND_IND-->{0} not sent to {1} ({2})", cmd.ToString(), DeviceTypeVariantString(SelectedCCDevice), SelectedCCDevice.serialNumber);
                    return UsbCcApiStatusType.COMMAND_UNSUCCESSFULL;
                }
            }
            else
            {
                Marshal.FreeHGlobal(dataPointer);
            }

            logger.Trace("Leaving function SendCallControlIndication: Retval = " + retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Each call-control wrapper passes its callId unchanged and returns
        /// SendCallControlIndication's status. ResendCcApiCmdInd also calls these wrappers when a
        /// version reject arrives.
        /// </summary>
        public UsbCcApiStatusType RingOn(UInt32 callId)
        {
            return SendCallControlIndication(callId, UsbCcApiCmdSpToHsType.RING_ON);
        }

        public UsbCcApiStatusType RingOff(UInt32 callId)
        {
            return SendCallControlIndication(callId, UsbCcApiCmdSpToHsType.RING_OFF);
        }

        public UsbCcApiStatusType HookOff(UInt32 callId)
        {
            return SendCallControlIndication(callId, UsbCcApiCmdSpToHsType.HOOK_OFF);
        }

        public UsbCcApiStatusType HookOn(UInt32 callId)
        {
            return SendCallControlIndication(callId, UsbCcApiCmdSpToHsType.HOOK_ON);
        }

        public UsbCcApiStatusType MuteOn(UInt32 callId)
        {
            return SendCallControlIndication(callId, UsbCcApiCmdSpToHsType.MUTE_ON);
        }

        public UsbCcApiStatusType MuteOff(UInt32 callId)
        {
            return SendCallControlIndication(callId, UsbCcApiCmdSpToHsType.MUTE_OFF);
        }

        /// <summary>
        /// Hold maps to HOLD_ON and Retrieve (below) to HOLD_OFF; ResendCcApiCmdInd uses the same
        /// pairing in reverse.
        /// </summary>
        public UsbCcApiStatusType Hold(UInt32 callId)
        {
            return SendCallControlIndication(callId, UsbCcApiCmdSpToHsType.HOLD_ON);
        }

        public UsbCcApiStatusType Retrieve(UInt32 callId)
        {
            return SendCallControlIndication(callId, UsbCcApiCmdSpToHsType.HOLD_OFF);
        }

        /// <summary>
        /// The music wrappers send callId 0, and ResendCcApiCmdInd does not resend them after a
        /// version reject.
        /// </summary>
        public UsbCcApiStatusType MusicOn()
        {
            return SendCallControlIndication(0, UsbCcApiCmdSpToHsType.MUSIC_ON);
        }

        public UsbCcApiStatusType MusicPaused()
        {
            return SendCallControlIndication(0, UsbCcApiCmdSpToHsType.MUSIC_PAUSED);
        }

        public UsbCcApiStatusType MusicOff()
        {
            return SendCallControlIndication(0, UsbCcApiCmdSpToHsType.MUSIC_OFF);
        }

        /// <summary>
        /// Uses callId 0, and its successful send is logged at Trace rather than Info.
        /// </summary>
        public UsbCcApiStatusType Ping()
        {
            return SendCallControlIndication(0, UsbCcApiCmdSpToHsType.PING);
        }
    }
}
