/*
 * Builds a DeviceExtended from a Device by copying it and adding firmware update info from
 * UpdatesInfoCache for the FP model and, when present, the PP model. A newer version fills the
 * version and link fields; otherwise a firmware removed from the server sets one shared flag.
 */
using DeviceDataProvider;
using Newtonsoft.Json;
using NLog;
using SetupTool.Helpers;
using SetupTool.Updates;
using System;

namespace SetupTool.Models
{
    public static class DeviceExtension
    {
        static Logger logger = LogManager.GetCurrentClassLogger();

        public static DeviceExtended AddUpdateInfo(this Device device)
        {
            // Serializing the device and reading it back as the derived type copies its serialized
            // fields; the added fields start empty.
            DeviceExtended combinedData = JsonHelper.FromJson<DeviceExtended>(JsonHelper.ToJson(device));
            try
            {
                var upgradeFPFW = UpdatesInfoCache.GetFirmwareUpdateInfo(device.modelNameFP, device.DeviceId, device.firmwareVersionFP);
                if (upgradeFPFW.State == VersionState.NewVersionAvailable)
                {
                    combinedData.NewFirmwareVersionFP = upgradeFPFW.Version;
                    combinedData.NewFirmwareVersionFPUrl = upgradeFPFW.Link;
                }
                else if (upgradeFPFW.Removed)
                {
                    combinedData.FWRemovedFromServer = true;
                }

                // The PP lookup is skipped when modelNamePP is null or empty.
                if (!String.IsNullOrEmpty(device.modelNamePP))
                {
                    var upgradePPFW = UpdatesInfoCache.GetFirmwareUpdateInfo(device.modelNamePP, device.DeviceId, device.firmwareVersionPP);

                    if (upgradePPFW.State == VersionState.NewVersionAvailable)
                    {
                        combinedData.NewFirmwareVersionPP = upgradePPFW.Version;
                        combinedData.NewFirmwareVersionPPUrl = upgradePPFW.Link;
                    }
                    else if (upgradePPFW.Removed)
                    {
                        combinedData.FWRemovedFromServer = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // After an error, whatever was filled before it is still returned.
                logger.Error(ex);
            }
            return combinedData;
        }
    }
}
