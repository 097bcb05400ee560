/*
 * Stores firmware-update state reported by HeadsetApi callbacks and answers a data provider's
 * queries about it, all under one lock. SetFwuEnabled(true) discards the stored status and starts
 * a fresh FwuTimer, and each progress or status callback while enabled restarts it; once two
 * minutes pass without one, GetFwuStatusInfo returns null. fwuNotifyCallback starts an update from
 * fwuFilePath when a device appears while enabled. Reports for device 0 fill the FP fields and
 * reports for device 1 the PP fields.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Linq;
using HeadsetApi;

namespace DeviceDataProvider
{
    public class HsCallBackHandler
    {
        /// <summary>
        /// Replaced, not cleared, on enable; readers get a field-by-field copy taken under the
        /// lock.
        /// </summary>
        private AlvovikFwuStatusInfo firmwareUpdateInfo = new AlvovikFwuStatusInfo();
        private bool devicePresent = false;
        private bool fwuEnabled = false;
        private readonly object callbackDataLock = new object(); // protects the callback data. Callbacks will not be executed concurrently
        /// <summary>
        /// Null until the first enable; after a disable it stays assigned but disposed, so its
        /// Expired value no longer changes.
        /// </summary>
        private FwuTimer? timer = null;
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        // Answer for DataProvider, get firmware update info
        public AlvovikFwuStatusInfo? GetFwuStatusInfo()
        {
            lock (callbackDataLock)
            {
                // Before FWU was ever enabled there is no timer, and the status is returned as it is.
                if (timer != null && timer.Expired)
                {
                    return null;
                }

                // A copy is returned so that later callback writes do not change what the caller
                // holds.
                var info = new AlvovikFwuStatusInfo
                {
                    deviceNrStatus = firmwareUpdateInfo.deviceNrStatus,
                    deviceNrProgress = firmwareUpdateInfo.deviceNrProgress,
                    statusFP = firmwareUpdateInfo.statusFP,
                    statusPP = firmwareUpdateInfo.statusPP,
                    progressFP = firmwareUpdateInfo.progressFP,
                    progressPP = firmwareUpdateInfo.progressPP,
                    percentageFP = firmwareUpdateInfo.percentageFP,
                    percentagePP = firmwareUpdateInfo.percentagePP
                };
                logger.Trace("GetFwuStatusInfo: " + info.ToString());
                return info;
            }
        }

        // Answer for DataProvider, enables or disables FWU, if possible
        public void SetFwuEnabled(bool enabled)
        {
            lock (callbackDataLock)
            {
                fwuEnabled = enabled;
                if (fwuEnabled)
                {
                    firmwareUpdateInfo = new AlvovikFwuStatusInfo(); // discard old info
                    timer?.Dispose();
                    // A new timer starts unexpired, so queries return status again until two quiet
                    // minutes pass.
                    timer = new FwuTimer();
                }
                else
                {
                    // The field keeps the disposed timer, so if it had already expired, queries
                    // keep returning null until the next enable.
                    timer?.Dispose();
                }
            }
        }

        // Answer for DataProvider, check if FWU is enabled
        public bool IsFwuEnabled()
        {
            lock (callbackDataLock)
            {
                return fwuEnabled;
            }
        }

        // Callbacks from HeadsetApi
        public void fwuProgressCallback(ushort deviceNr, HeadsetApi.FwuDeviceProgressType progress, byte percent)
        {
            try
            {
                lock (callbackDataLock)
                {
                    logger.Info("fwuProgressCallback({0}, {1}, {2})", deviceNr, progress, percent);
                    if (fwuEnabled) timer?.Reset(); // Reset timeout on Progress callback; a disabled timer is disposed
                    // Any deviceNr other than 0 or 1 is logged but not stored.
                    if (deviceNr == 0)
                    {
                        logger.Trace($"fwuProgressCallback: deviceNr={deviceNr}, progress={firmwareUpdateInfo.progressFP} -> {progress}, percentage={firmwareUpdateInfo.percentageFP} -> {percent}");
                        firmwareUpdateInfo.deviceNrProgress = deviceNr;
                        firmwareUpdateInfo.progressFP = progress;
                        firmwareUpdateInfo.percentageFP = percent;
                    }
                    else if (deviceNr == 1)
                    {
                        logger.Trace($"fwuProgressCallback: deviceNr={deviceNr}, progress={firmwareUpdateInfo.progressPP} -> {progress}, percentage={firmwareUpdateInfo.percentagePP} -> {percent}");
                        firmwareUpdateInfo.deviceNrProgress = deviceNr;
                        firmwareUpdateInfo.progressPP = progress;
                        firmwareUpdateInfo.percentagePP = percent;
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is written to the console and not rethrown to the callback's
                // caller.
                Console.WriteLine(e);
            }
        }
        public void fwuStatusCallback(ushort deviceNr, HeadsetApi.FwuDeviceStatusType status)
        {
            try
            {
                lock (callbackDataLock)
                {
                    logger.Info("fwuStatusCallback {0}: {1})", deviceNr, status);
                    if (fwuEnabled) timer?.Reset(); // Reset timeout on Status callback; a disabled timer is disposed
                    if (deviceNr == 0 || deviceNr == 1)
                    {
                        if (deviceNr == 0)
                        {
                            // Once a device is up to date, later status reports for it are dropped
                            // until an enable replaces the info object.
                            if (firmwareUpdateInfo.statusFP == FwuDeviceStatusType.DS_UP_TO_DATE)
                            {
                                logger.Trace($"fwuStatusCallback: deviceNr={deviceNr}, status={firmwareUpdateInfo.statusFP} is left, new status {status} is ignored");
                                // Returning here also skips the deviceNrStatus update below.
                                return;
                            }
                            logger.Trace($"fwuStatusCallback: deviceNr={deviceNr}, status={firmwareUpdateInfo.statusFP} -> {status}");
                            firmwareUpdateInfo.statusFP = status;
                        }
                        else if (deviceNr == 1)
                        {
                            if (firmwareUpdateInfo.statusPP == FwuDeviceStatusType.DS_UP_TO_DATE)
                            {
                                logger.Trace($"fwuStatusCallback: deviceNr={deviceNr}, status={firmwareUpdateInfo.statusPP} is left, new status {status} is ignored");
                                return;
                            }
                            logger.Trace($"fwuStatusCallback: deviceNr={deviceNr}, status={firmwareUpdateInfo.statusPP} -> {status}");
                            firmwareUpdateInfo.statusPP = status;
                        }
                        // Reached only for devices 0 and 1 whose status was actually stored.
                        firmwareUpdateInfo.deviceNrStatus = deviceNr;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        /// <summary>
        /// Read by fwuNotifyCallback when a device appears while FWU is enabled.
        /// </summary>
        public string? fwuFilePath;
        public void fwuNotifyCallback(bool present)
        {
            lock (callbackDataLock)
            {
                logger.Info("fwuNotifyCallback({0})", present);
                devicePresent = present;
                // Enabling FWU does not start an update by itself; only a presence notification
                // arriving while enabled does.
                if (devicePresent && fwuEnabled)
                {
                    HeadsetApi.HsFirmwareUpdate.AddPath(fwuFilePath!, true, true);
                    HeadsetApi.HsFirmwareUpdate.StartUpdate(); // Checks if possible to upgrade
                }
            }
        }
        public void ConfigCallBackFcn(HeadsetApi.UsbCfgApiStatusType ReturnCode)
        {
        }
    }
}
