/*
 * Resolves the serial number of a headset's HID interface from the friendly name of an active
 * Windows audio endpoint, using NAudio's Core Audio wrappers. GetHidSerialFromFriendlyName follows
 * the endpoint's first topology connector to the USB device and checks that device's instance ID
 * against a fixed set of VID/PID substrings. It then reads the container ID, parses VID and PID,
 * and picks the HID device with the same container ID. GetDefaultAudioDevice supplies a friendly
 * name that can be fed into that lookup. Both methods return an empty string on failure, logging
 * the problem rather than throwing.
 */
using NAudio.CoreAudioApi;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace HeadsetApi
{
    /// <summary>
    /// Headset Media status
    /// </summary>
    public class HsMediaStatus : HsCommunication
    {
        /// <summary>
        /// Substrings matched against the USB device instance ID. A device counts as compatible if
        /// its ID contains any one of them, so this set alone decides which endpoints the serial
        /// lookup accepts.
        /// </summary>
        private static readonly HashSet<string> HeadsetALVOVIKKeywords = new HashSet<string>
        {
            "VID_0D9A&PID_00F0","VID_0D9A&PID_00F1","VID_0D9A&PID_0138","VID_0D9A&PID_00F2","VID_0D9A&PID_00F3","VID_0D9A&PID_0139","VID_0D9A&PID_00F4","VID_0D9A&PID_00F5","VID_0D9A&PID_013A","VID_0D9A&PID_00F6","VID_0D9A&PID_00FB","VID_0D9A&PID_00FC","VID_0D9A&PID_00FD","VID_0D9A&PID_00FE","VID_0D9A&PID_015A","VID_0D9E&PID_015A","VID_0D9A&PID_015B","VID_0D9A&PID_01CC","VID_0D9A&PID_01CD","VID_0D9A&PID_01B4","VID_0D9A&PID_01B5","VID_0D9A&PID_01B6","VID_0D9A&PID_01E0","VID_0D9A&PID_01BA","VID_0D9A&PID_01BB","VID_0D9A&PID_01BC","VID_0D9A&PID_01CB","VID_0D9A&PID_01BD","VID_0D9A&PID_01BE","VID_0D9A&PID_01BF","VID_0D9A&PID_01C1","VID_0D9A&PID_01C2","VID_0D9A&PID_01C3","VID_0D9A&PID_01C4","VID_0D9A&PID_01C5","VID_0D9A&PID_01C6","VID_0D9A&PID_01C7","VID_0D9A&PID_01C8","VID_0D9A&PID_01C9","VID_0D9A&PID_01CA","VID_3200&PID_120B","VID_3200&PID_120C","VID_3200&PID_120A","VID_3200&PID_1209","VID_251C&PID_0384","VID_251C&PID_03A2","VID_251C&PID_03B6","VID_251C&PID_0390","VID_251C&PID_038E","VID_0D9A&PID_01DA","VID_0D9A&PID_01DB","VID_0D9A&PID_01D9","VID_0D9A&PID_01CF","VID_0D9A&PID_01D0"
        };


        public static string GetHidSerialFromFriendlyName(string friendlyName, DataFlow dataFlow)
        {
            // DataFlow.All is rejected up front with an empty string, so only Render or Capture
            // endpoints are ever enumerated.
            if (dataFlow == DataFlow.All)
            {
                return string.Empty;
            }
            try
            {
                using (var enumerator = new MMDeviceEnumerator())
                {
                    var devices = enumerator.EnumerateAudioEndPoints(dataFlow, DeviceState.Active);

                    logger.Trace($"Found {devices.Count()} active audio {dataFlow} devices.");
                    Console.WriteLine($"Found {devices.Count()} active audio {dataFlow} devices.");

                    // The Where predicate runs lazily and logs each index only as it is examined;
                    // name comparison is exact and case-sensitive. Each break below leaves the
                    // foreach, so only the first endpoint with a matching name is ever examined.
                    // If that endpoint fails a check, later endpoints with the same name are not
                    // tried and the method returns an empty string.
                    foreach (var audioEndpoint in devices.Where((d, i) => { logger.Trace($"Searching device #{i}"); Console.WriteLine($"Searching device #{i}"); return d.FriendlyName == friendlyName; }))
                    {
                        logger.Trace("Found a matching friendly name.");
                        Console.WriteLine("Found a matching friendly name.");
                        using (audioEndpoint)
                        {
                            // Connector 0 of the endpoint's topology leads to the device the
                            // endpoint belongs to. That device's instance ID is what the keyword
                            // and VID/PID checks below run against.
                            var connectorDeviceId = audioEndpoint.DeviceTopology.GetConnector(0).ConnectedToDeviceId;
                            using (var targetDevice = enumerator.GetDevice(connectorDeviceId))
                            {
                                var usbDeviceInstanceId = targetDevice.InstanceId;
                                // Check if it is a ALVOVIK headset by searching for specific keywords in the device instance ID,
                                // e.g., VID_0D9A&PID_00F1
                                // The full device instance ID is "USB\VID_0D9A&PID_00F1\CE_G212_M20_5049000241A9"
                                if (!IsALVOVIKHeadsetDevice(usbDeviceInstanceId))
                                {
                                    logger.Trace("Not a compatible device!");
                                    Console.WriteLine("Not a compatible device!");
                                    break;
                                }
                                logger.Trace("Compatible device");
                                Console.WriteLine("Compatible device");
                                // The container ID is shared by all interfaces of one physical
                                // device. It is the link used further down to pair this audio
                                // device with its HID interface.
                                var containerIDProp = targetDevice.Properties[UsbHid.Win32Usb.PKEY_Device_ContainerId];
                                if (containerIDProp is null)
                                {
                                    logger.Error("There is no ContainerId property in the device");
                                    Console.WriteLine("There is no ContainerId property in the device");
                                    break;
                                }
                                var deviceContainerID = (Guid)containerIDProp.Value;

                                logger.Debug("USBDeviceInstanceId = " + usbDeviceInstanceId);
                                Console.WriteLine("USBDeviceInstanceId = " + usbDeviceInstanceId);

                                // The pattern requires four uppercase hexadecimal digits for each
                                // of VID and PID. Both groups are then parsed as hex integers for
                                // FindDevice.
                                var match = Regex.Match(usbDeviceInstanceId, @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})");
                                if (!match.Success)
                                {
                                    logger.Error("Error to parse VID/PID from the instance ID");
                                    Console.WriteLine("Error to parse VID/PID from the instance ID");
                                    break;
                                }
                                var nVid = int.Parse(match.Groups[1].Value, System.Globalization.NumberStyles.HexNumber);
                                var nPid = int.Parse(match.Groups[2].Value, System.Globalization.NumberStyles.HexNumber);

                                logger.Trace($"Calling function FindDevice: nVid=0x{nVid:X4}, nPid=0x{nPid:X4}. Searching ContainerID={deviceContainerID}");
                                Console.WriteLine($"Calling function FindDevice: nVid=0x{nVid:X4}, nPid=0x{nPid:X4}. Searching ContainerID={deviceContainerID}");

                                // FindDevice can return several HID interfaces with the same VID
                                // and PID, for example from two identical headsets. Comparing
                                // container IDs selects the one belonging to this audio endpoint.
                                var targetHidDevice = UsbHid.HidDevice.FindDevice(nVid, nPid, typeof(HsHid.HsHidDevice))
                                    .FirstOrDefault(d => d.ContainerId == deviceContainerID);

                                if (targetHidDevice is null)
                                {
                                    logger.Error("Could not find any corresponding HID device for the compatible headset !!!");
                                    Console.WriteLine("ERROR: Could not find any corresponding HID device for the compatible headset !!!");
                                    break;
                                }

                                logger.Debug($"CreateFile(\"{targetHidDevice.devicePath}\")");
                                Console.WriteLine($"CreateFile(\"{targetHidDevice.devicePath}\")");

                                logger.Debug($"SUCCESS: Found corresponding HID device. Output report length={targetHidDevice.OutputReportLength}");
                                Console.WriteLine($"SUCCESS: Found corresponding HID device. Output report length={targetHidDevice.OutputReportLength}");
                                logger.Debug("Serial number = " + targetHidDevice.serialNumber);
                                Console.WriteLine("Serial number = " + targetHidDevice.serialNumber);

                                return targetHidDevice.serialNumber;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the enumeration, topology or property reads is logged as a
                // warning and ends in the empty-string result below.
                logger.Warn(e, $"Error getting HID serial from friendly name '{friendlyName}' with {dataFlow} flow.");
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the friendly name of the default endpoint for the Multimedia role. An empty
        /// string comes back if the call throws, for example when no default endpoint exists for
        /// that flow.
        /// </summary>
        public static string GetDefaultAudioDevice(DataFlow dataFlow)
        {
            try
            {
                using (var enumerator = new MMDeviceEnumerator())
                {
                    using (var endpoint = enumerator.GetDefaultAudioEndpoint(dataFlow, Role.Multimedia))
                        return endpoint.FriendlyName;
                }
            }
            catch (Exception e)
            {
                logger.Warn(e, $"Error getting default audio device with {dataFlow} flow.");
            }
            return string.Empty;
        }

        /// <summary>
        /// Contains makes this a case-sensitive substring test, so a listed VID/PID pair matches
        /// anywhere in the ID regardless of the serial suffix that follows it.
        /// </summary>
        private static bool IsALVOVIKHeadsetDevice(string deviceInstanceID)
        {
            // Check for ALVOVIK headset keywords in the device instance ID
            return HeadsetALVOVIKKeywords.Any(k => deviceInstanceID.Contains(k));
        }
    }
}
