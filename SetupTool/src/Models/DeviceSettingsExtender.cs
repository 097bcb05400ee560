/*
 * Turns device settings into ExtendedDeviceSettings for one device, adding phone names and voice
 * prompt languages only when the matching settings are present, plus the saved update-server
 * config. When the device has a connected registration, the config saved for that registration's
 * IPUI is written over the device's own.
 */
using DeviceDataProvider;
using Newtonsoft.Json;
using NLog;
using SetupTool.Helpers;
using System.Collections.Generic;
using System.Linq;

namespace SetupTool.Models
{
    public static class DeviceSettingsExtender
    {
        static Logger logger = LogManager.GetCurrentClassLogger();

        public static ExtendedDeviceSettings AddExtendedInfo(this DeviceSettings deviceSettings, DeviceID deviceId, IDeviceDataProvider deviceDataProvider)
        {
            logger.Trace("Entered the function, DeviceId:{0}", deviceId);

            // Null settings are treated as empty, so both optional lookups are skipped.
            deviceSettings = deviceSettings ?? new DeviceSettings();
            ExtendedDeviceSettings combinedData = JsonHelper.FromJson<ExtendedDeviceSettings>(JsonHelper.ToJson(deviceSettings));

            if (deviceSettings.General != null && deviceSettings.General.EHSSettings != null && deviceSettings.General.EHSSettings.PhoneName != null)
            {
                combinedData.PhoneNames = deviceDataProvider.GetPhoneNames();
            }
            if (deviceSettings.AudioPrompt != null && deviceSettings.AudioPrompt.VoicePromptLanguage != null)
            {
                combinedData.VoicePromptLanguages = deviceDataProvider.GetVoicePromptLanguages(deviceId);
            }
            // A device without a stored config gets the placeholder whose checksum is no-checksum.
            combinedData.ConfigFromServer = ConfigsHelper.GetSavedServerConfig(deviceId);

            // Only the first connected registration counts; with none, reg is null and the
            // device's own config is kept.
            var reg = deviceDataProvider.GetRegistrations(deviceId).FirstOrDefault(r => r.isConnected);
            if (reg != null)
            {
                // We found connected registration! Reading device configuration from its accessory.
                JsonHelper.Populate(JsonHelper.ToJson(ConfigsHelper.GetSavedServerConfig(reg.IPUI)), combinedData.ConfigFromServer);
            }

            logger.Trace("Leave function");
            return combinedData;

        }
    }

    public class ExtendedDeviceSettings : DeviceSettings
    {
        /// <summary>
        /// Filled by AddExtendedInfo, left null when their setting is absent.
        /// </summary>
        public List<string> PhoneNames { get; set; }
        public List<int> VoicePromptLanguages { get; set; }
        public ConfigFromUpdateServer ConfigFromServer { get; set; }
    }
}
