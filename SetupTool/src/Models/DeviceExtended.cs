/*
 * Device model extended with new FP and PP firmware versions and links, server-config and call
 * state, and USB status; Newtonsoft.Json skips FWRemovedFromServer.
 */
using DeviceDataProvider;
using Newtonsoft.Json;

namespace SetupTool.Models
{
    public class DeviceExtended : Device
    {
        public string NewFirmwareVersionFP { get; set; }
        public string NewFirmwareVersionFPUrl { get; set; }
        public string NewFirmwareVersionPP { get; set; }
        public string NewFirmwareVersionPPUrl { get; set; }

        public bool ConfigFromServerIsNew { get; set; }

        public string InCallState { get; set; }

        [JsonIgnore]
        public bool FWRemovedFromServer { get; set; }

        public USBStatus UsbStatus { get; set; }
    }
    public class USBStatus
    {
        /// <summary>
        /// These defaults hold whenever a value is never assigned, including JSON without these
        /// fields.
        /// </summary>
        public string Category { get; set; } = "HidReadError";
        public int ErrorCode { get; set; } = 2;
    }
}
