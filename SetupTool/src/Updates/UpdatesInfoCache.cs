using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using NLog;
using SetupTool.Helpers;
using SetupTool.Models;

namespace SetupTool.Updates
{
    // Holds information about available updates on server for application, devices and their configuration
    public class UpdatesInfoCache
    {
        public class DeviceInfo
        {
            public DeviceDataProvider.DeviceID DeviceId { get; set; }
            public string ModelName { get; set; }
        }

        static Logger logger = LogManager.GetCurrentClassLogger();

        static AppicationUpdateResponse _applicationUpdateInfo;

        // key: <model name>_<device id ipui>_<firmware version> .. this way for a device running different firmware, the cached update state will be valid
        // for the current device
        static ConcurrentDictionary<string, FirmwareUpdateResponse> _fwUpdateInfo;

        static UpdatesInfoCache()
        {
            _fwUpdateInfo = new ConcurrentDictionary<string, FirmwareUpdateResponse>();
        }

        #region Get methods returning info from server
        public static void RefreshApplicationUpdateInfo()
        {
            AppicationUpdateResponse applicationUpdateInfo = UpdateChecker.CheckApplicationVersion();
            
            // update is available in the current value, but not available on server: set the removed flag
            if (_applicationUpdateInfo?.State == VersionState.NewVersionAvailable && applicationUpdateInfo.State != VersionState.NewVersionAvailable)
                applicationUpdateInfo.Removed = true;

            _applicationUpdateInfo = applicationUpdateInfo;
        }
        
        public static void RefreshFirmwareUpdateInfo(DeviceDataProvider.Device device, DeviceDataProvider.DeviceID registrationIpui)
        {
            var firmwareVersion = string.IsNullOrEmpty(device.firmwareVersionFP)
                ? "0"
                : device.firmwareVersionFP;
            
            string deviceCacheKey = GetDeviceCacheKey(device.modelNameFP, device.DeviceId, device.firmwareVersionFP);

            FirmwareUpdateResponse fwInfo = 
                UpdateChecker.CheckFirmwareVersion(isFP: !device.modelNameFP.StartsWith("72"), device.modelNameFP, device.DeviceId, firmwareVersion, device.DeviceId);

            // update is available in the current value, but not available on server: set the removed flag
            if (_fwUpdateInfo.TryGetValue(deviceCacheKey, out var current))
                fwInfo.Removed = current.State == VersionState.NewVersionAvailable && fwInfo.State != VersionState.NewVersionAvailable;

            _fwUpdateInfo[deviceCacheKey] = fwInfo;

            if (registrationIpui != null && registrationIpui.HasValue && !string.IsNullOrEmpty(device.modelNamePP))
            {
                firmwareVersion = string.IsNullOrEmpty(device.firmwareVersionPP)
                    ? "0"
                    : device.firmwareVersionPP;
                
                deviceCacheKey = GetDeviceCacheKey(device.modelNamePP, device.DeviceId, device.firmwareVersionPP);

                fwInfo =
                    UpdateChecker.CheckFirmwareVersion(isFP: false, device.modelNamePP, device.DeviceId, firmwareVersion, registrationIpui);

                // update is available in the current value, but not available on server: set the removed flag
                if (_fwUpdateInfo.TryGetValue(deviceCacheKey, out var current2))
                    fwInfo.Removed = current2.State == VersionState.NewVersionAvailable && fwInfo.State != VersionState.NewVersionAvailable;
                
                _fwUpdateInfo[deviceCacheKey] = fwInfo;
            }
        }

        public static AppicationUpdateResponse GetApplicationUpdateInfo()
        {
            if (_applicationUpdateInfo == null)
                return new AppicationUpdateResponse() { State = VersionState.Unknown };

            return _applicationUpdateInfo;
        }

        public static FirmwareUpdateResponse GetFirmwareUpdateInfo(string modelName, DeviceDataProvider.DeviceID deviceId, string currentVersion)
        {
            if (_fwUpdateInfo.TryGetValue(GetDeviceCacheKey(modelName, deviceId, currentVersion), out var fwInfo))
                return fwInfo;
            
            return new FirmwareUpdateResponse() { State = VersionState.Unknown };
        }
        #endregion

        /// <summary>
        /// Remove the cached information for all firmware updates (for the given device id, any model name and any device firmware version) 
        /// The reason is that after firmware update, the model name can change and keep being in the cache with the update information may break
        /// the scenario to try device regendering tool
        /// </summary>
        /// <param name="deviceId"></param>
        public static void RemoveCacheForDevice(DeviceDataProvider.DeviceID deviceId)
        {
            _fwUpdateInfo.Keys
                .Where(i => i.Contains($"_{deviceId}_"))
                .ToList()
                .ForEach(i => _fwUpdateInfo.TryRemove(i, out var _));
        }

        public static string GetDeviceCacheKey(string modelName, DeviceDataProvider.DeviceID deviceId, string currentVersion)
        {
            currentVersion = string.IsNullOrEmpty(currentVersion) ? "0" : currentVersion;
            return $"{modelName}_{deviceId}_{currentVersion}";
        }

        internal static void LoadConfigFromServer(DeviceExtended device, DeviceDataProvider.IDeviceDataProvider deviceDataProvider)
        {
            var devices = new List<DeviceInfo>()
            {
                new DeviceInfo()
                {
                    ModelName = device.modelNameFP,
                    DeviceId = device.DeviceId
                }
            };
            var registration = deviceDataProvider.GetRegistrations(device.DeviceId).FirstOrDefault(r => r.ConnectedAndHasIPUI());
            if (registration != null)
            {
                devices.Add( new DeviceInfo()
                {
                    ModelName = registration.modelNamePP,
                    DeviceId = registration.IPUI
                });
            }

            // If the server has a config file for the current device, download it and save it to the database
            foreach (var d in devices)
            {
                string checkSum = ConfigsHelper.GetSavedServerConfig(d.DeviceId).CheckSum;
                var configInfo = UpdateChecker.CheckConfigurationVersion(d.ModelName, device.DeviceId, checkSum, d.DeviceId);
                if (configInfo.State == VersionState.NewVersionAvailable)
                {
                    try
                    {
                        logger.Debug($"Attempting to load configuration from server: {configInfo.Link} for device {d.DeviceId}");

                        var requestMessage = new HttpRequestMessage(HttpMethod.Get, configInfo.Link)
                        {
                            // tell the update server what kind of client we are. version 1 lacked the "VoicePromptLanguage as Int" json fields, so it wont accept it
                            Headers = { { "apiVersion", "2.0" } }
                        };
                        string jsonContent = SetupToolHttpClient.DownloadStringAsync(requestMessage).GetAwaiter().GetResult();

                        logger.Debug("JSON Content: " + jsonContent);

                        jsonContent = UpdatesAdapter.ReplaceVoicePromptLanguageStringToInt(jsonContent);

                        logger.Debug("Config JSON after language replacement: "+ jsonContent);
                        var config = jsonContent.FromJson<ConfigFromUpdateServer>();
                        logger.Debug("Deserialized config object: " + Newtonsoft.Json.JsonConvert.SerializeObject(config));
                        config.DeviceId = d.DeviceId.Key;
                        config.CheckSum = configInfo.CheckSum;
                        ConfigsHelper.SaveServerConfig(config);
                        device.ConfigFromServerIsNew = true;
                        logger.Debug($"Successfully loaded and saved configuration for device {d.DeviceId}");

                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, $"(Failed) Loading of the configuration from server failed: {configInfo.Link}, exception: {ex}");
                    }
                }
                else if (configInfo.State == VersionState.NotFound)
                {
                    // Additional handling in case of 404
                    if (checkSum != ConfigsHelper.EMPTY_CHECKSUM)
                    {
                        ConfigsHelper.ClearServerConfig(d.DeviceId);
                        // assume changed config
                        device.ConfigFromServerIsNew = true;
                    }
                }
            }
        }
    }
}
