/*
 * Passes mails from the selected headset to the native TargetTrace library and can send a reject
 * mail back. The constructor creates the logging delegate, and HsSelectDevice must succeed before
 * anything else runs: it attaches OnTargetMail to the device's mail event and registers the
 * delegate with the native side under the device serial. Each incoming mail is filtered by the
 * 16-bit primitive in its first two bytes, dumped to the trace log, and handed to
 * TargetTraceCpp_HandleIncomingMail. When the native side reports an unsupported command version,
 * HsTargetLog_SendCommandReject asks native code for the reject size, has it build the mail in
 * unmanaged memory, copies it out and writes it to SelectedDevice.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace HeadsetApi
{
    /// <summary>
    /// Routes trace-log mails from the selected device to the native TargetTrace library and sends
    /// reject mails back.
    /// </summary>
    public class HsTargetTrace : HsCommunication
    {
        #region IMPORTED Functions
        /// <summary>
        /// Returns the reject mail size through the ref argument; the reject path calls this first
        /// so it can size its buffers.
        /// </summary>
        [DllImport("TargetTrace.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbPcLogApiStatusType TargetTraceCpp_GetRejMailSize(String deviceId, LogCallbackType loggingCallback, UsbPcLogApiErrType err, ref UInt16 size);

        /// <summary>
        /// Returns its status, and also reports the decoded mail type, the command and a second
        /// status through the ref arguments; OnTargetMail decides on a reply from the return value.
        /// </summary>
        [DllImport("TargetTrace.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbPcLogApiStatusType TargetTraceCpp_HandleIncomingMail(String deviceId, LogCallbackType loggingCallback, Byte[] data, UInt16 size, ref UsbPcLogApiMailType mailType, ref UsbPcLogApiCmdType cmd, ref UsbPcLogApiStatusType err);

        /// <summary>
        /// Writes the reject mail into the unmanaged buffer at data, which must hold at least size
        /// bytes.
        /// </summary>
        [DllImport("TargetTrace.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbPcLogApiStatusType TargetTraceCpp_GenerateCommandRejectMail(String deviceId, LogCallbackType loggingCallback, UsbPcLogApiCmdType cmd, UsbPcLogApiErrType err, IntPtr data, UInt16 size);

        [DllImport("TargetTrace.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UsbPcLogApiStatusType TargetTraceCpp_GetErrorType(String deviceId, LogCallbackType loggingCallback, ref Byte data, Byte size, ref UsbPcLogApiErrType err);

        /// <summary>
        /// Registers the logging callback for one device serial.
        /// </summary>
        [DllImport("TargetTrace.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetLogCallBackFunction(String deviceId, LogCallbackType loggingCallback);
        #endregion

        /// <summary>
        /// Kept in a field so the delegate handed to native code is not collected while the library
        /// can still call it.
        /// </summary>
        private LogCallbackType logCallbackInstance;

        /// <summary>
        /// The delegate is created once here, so every registration passes the same instance that
        /// the field keeps alive.
        /// </summary>
        public HsTargetTrace()
        {
            logCallbackInstance = new LogCallbackType(LoggingCallBackHandler);
        }

        /// <summary>
        /// Nothing is registered when selection fails, and the failing status is returned
        /// unchanged.
        /// </summary>
        public UsbCfgApiStatusType HsSelectDevice(DeviceInfo Device)
        {
            UsbCfgApiStatusType status = SelectDevice(Device);
            if (status == UsbCfgApiStatusType.SUCCESS)
            {
                SelectedDevice.MailReceivedEvent += OnTargetMail;
                logger.Trace("Using device with serial number: {0}", SelectedDevice.serialNumber);
                // The native side keys its state by serial number, so the callback is registered
                // under the selected device's serial.
                SetLogCallBackFunction(SelectedDevice.serialNumber, logCallbackInstance);
            }

            return status;
        }

        /// <summary>
        /// The first two bytes, read as a UInt16, give the mail primitive. On a little-endian
        /// machine, the bytes 0x12 0x34 read as 0x3412. Null or one-byte input is rejected before
        /// the read, which would otherwise throw.
        /// </summary>
        private Boolean IsThisMailForMe(byte[] data)
        {
            if (data == null)
            {
                return false;
            }

            if (data.Length < 2)
            {
                return false;
            }
            UsbPcLogApiMailType primitive = (UsbPcLogApiMailType)BitConverter.ToUInt16(data, 0);
            // Only confirm, reject and subpacket logging mails belong to this handler; all other
            // mails are ignored.
            if ((primitive == UsbPcLogApiMailType.PC_USB_PC_LOG_API_COMMAND_CNF ||
                 primitive == UsbPcLogApiMailType.PC_USB_PC_LOG_API_COMMAND_REJ ||
                 primitive == UsbPcLogApiMailType.PC_USB_PC_LOG_API_SUBPACKET_LOGGING))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs for every mail the selected device raises, but acts only on the three logging
        /// primitives accepted by IsThisMailForMe.
        /// </summary>
        private void OnTargetMail(byte[] data, HsHid.HsHidDevice device)
        {
            if (!IsThisMailForMe(data))
            {
                return;
            }

            logger.Trace("Entering function OnTargetMail: device = " + device.serialNumber);
            UsbPcLogApiMailType primitive = UsbPcLogApiMailType.PC_USB_PC_LOG_API_INVALID_COMMAND;
            UsbPcLogApiCmdType cmd = UsbPcLogApiCmdType.MAX;

            // Only the upper bound can trigger here, because IsThisMailForMe has already required
            // two bytes.
            if (data.Length == 0 || data.Length > UInt16.MaxValue)
            {
                logger.Warn("Received invalid data on USB from device {0} ({1}). Data size is {2} - Discarding data", DeviceTypeVariantString(device), device.serialNumber, data.Length);
                return;
            }

            //Debug Output
            string outputString = string.Format("Data received from {0} ({1}): ", DeviceTypeVariantString(device), device.serialNumber);
            // Appends each byte as a space and two uppercase hex digits, so the bytes {0x01, 0xAB}
            // add " 01 AB".
            for (int i = 0; i < data.Length; i++)
            {
                outputString = outputString + " " + data[i].ToString("X2");
            }
            logger.Trace(outputString);


            // Filled in by the native handler through ref; the decision below uses the call's
            // return value instead.
            UsbPcLogApiStatusType status = UsbPcLogApiStatusType.SUCCESS;
            logger.Trace("Using device with serial number: {0}", SelectedDevice.serialNumber);
            // The size goes as 16 bits, as the check above allows up to 65535.
            UsbPcLogApiStatusType resultStatus = TargetTraceCpp_HandleIncomingMail(device.serialNumber, logCallback, data, Convert.ToUInt16(data.Length), ref primitive, ref cmd, ref status);

            Console.WriteLine("Received mail from {0}: {1} with command: {2}", device.serialNumber, Enum.GetName(typeof(UsbPcLogApiMailType), primitive), Enum.GetName(typeof(UsbPcLogApiCmdType), cmd));

            if (resultStatus != UsbPcLogApiStatusType.SUCCESS)
            {
                // Only an unsupported command version leads to a reply; other failures are logged
                // nowhere and dropped.
                if (resultStatus == UsbPcLogApiStatusType.COMMAND_VERSION_NOT_SUPPORTED)
                {
                    UsbPcLogApiStatusType resultCommandStatus = UsbPcLogApiStatusType.SUCCESS;
                    // The command reported by the native handler goes into the reject. The reject
                    // is written to SelectedDevice, not to the device argument.
                    resultCommandStatus = HsTargetLog_SendCommandReject(cmd, UsbPcLogApiErrType.ERR_COMMAND_VERSION_UNKNOWN);
                    if (resultCommandStatus != UsbPcLogApiStatusType.SUCCESS)
                    {
                        logger.Error("Cannot send the command version unknown reject message to headset {0} ({1}), {2}", DeviceTypeVariantString(device), device.serialNumber, resultCommandStatus);
                    }
                    return;
                }
            }

            logger.Trace("Leaving function OnTargetMail");
        }

        /// <summary>
        /// Gets the reject size from native code, fails with MAILSIZE_WRONG on zero, and lets
        /// native code fill unmanaged memory. It then copies that memory into a managed array and
        /// writes it to the device. It returns the first failing native status,
        /// COMMAND_UNSUCCESSFULL when the write fails, and otherwise the status from generating the
        /// mail.
        /// </summary>
        private UsbPcLogApiStatusType HsTargetLog_SendCommandReject(UsbPcLogApiCmdType cmd, UsbPcLogApiErrType err)
        {
            logger.Trace("Entering function HsTargetLog_SendCommandReject: cmd = " + cmd.ToString());
            UsbPcLogApiStatusType status = UsbPcLogApiStatusType.SUCCESS;

            UInt16 commandRejectMailSize = 0;
            logger.Trace("Using device with serial number: {0}", SelectedDevice.serialNumber);
            status = TargetTraceCpp_GetRejMailSize(SelectedDevice.serialNumber, logCallback, err, ref commandRejectMailSize);
            if (status != UsbPcLogApiStatusType.SUCCESS)
            {
                logger.Warn("Getting reject mail size for err/cmd {0}/{1} failed with error {2}", err, cmd, status);
                return status;
            }

            // A zero size would produce an empty buffer and send an empty mail, so it stops here.
            if (commandRejectMailSize == 0)
            {

                logger.Warn("Invalid reject mail size for err/cmd {0}/{1}", err, cmd);
                return UsbPcLogApiStatusType.MAILSIZE_WRONG;
            }
            logger.Trace("Mailsize = " + commandRejectMailSize.ToString());

            // Sized from the native reply size plus one; the byte array receives exactly the mail
            // size.
            IntPtr sendBufferPtr = Marshal.AllocHGlobal(commandRejectMailSize + 1);
            // Holds exactly the mail size, so the extra byte allocated above is never copied or
            // sent. A size of 20, for example, allocates 21 unmanaged bytes and sends 20.
            Byte[] sendBuffer = new Byte[commandRejectMailSize];

            status = TargetTraceCpp_GenerateCommandRejectMail(SelectedDevice.serialNumber, logCallback, cmd, err, sendBufferPtr, commandRejectMailSize);
            if (status == UsbPcLogApiStatusType.SUCCESS)
            {
                logger.Trace("CommandRejectMail {0} generated: {1}", Enum.GetName(typeof(UsbPcLogApiErrType), err), Enum.GetName(typeof(UsbPcLogApiStatusType), status));

                Marshal.Copy(sendBufferPtr, sendBuffer, 0, commandRejectMailSize);
                // On this path the unmanaged buffer is freed as soon as it has been copied. The
                // else branch frees it when generation fails, so each path frees it once.
                Marshal.FreeHGlobal(sendBufferPtr);
                // Both write arguments are passed as 1 and sent as-is.
                if (SelectedDevice.Write(1, 1, sendBuffer))
                {
                    logger.Info("PC_USB_PC_LOG_API_COMMAND_REJ-->{0} sent successfully to {1} ({2})", cmd.ToString(), DeviceTypeVariantString(SelectedDevice), SelectedDevice.serialNumber);
                }
                else
                {
                    logger.Error("PC_USB_PC_LOG_API_COMMAND_REJ-->{0} not sent to {1} ({2})", cmd.ToString(), DeviceTypeVariantString(SelectedDevice), SelectedDevice.serialNumber);
                    return UsbPcLogApiStatusType.COMMAND_UNSUCCESSFULL;
                }

            }
            else
            {
                Marshal.FreeHGlobal(sendBufferPtr);
            }

            logger.Trace("Leaving function HsTargetLog_SendCommandReject: RetVal = " + status.ToString());

            // Reached after a successful write, or after a failed generation that was already
            // freed, so it returns the generation status.
            return status;
        }
    }
}
