/*
 * Schedules periodic update checks with two RandomDelayTimers and reports their outcome through
 * events and desktop notifications. The configuration timer is set to a 15-minute interval and
 * started in the constructor. The application/firmware timer only starts after
 * SetIntervalAndRestart. Each application/firmware tick starts one ExponentialBackoffTaskRepeater
 * for the application and one per device; these refresh UpdatesInfoCache and then notify under a
 * lock for each kind. Each configuration tick loads server configs per device and raises
 * OnConfigUpdateAvailable when a config changed. Stop halts both timers.
 */
using System;
using System.IO;
using System.Linq;
using NLog;
using SetupTool.Helpers;
using SetupTool.Models;
using SetupTool.Properties;

namespace SetupTool.Updates
{
    public class UpdatesMonitor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Hours; also the shortest interval SetIntervalAndRestart accepts.
        /// </summary>
        private const int DEFAULT_INTERVAL = 24; // 24 h

        private readonly RandomDelayTimer appFirmwareTimer;
        private readonly RandomDelayTimer configTimer;
        private readonly object notifyApplicationUpdateLock = new object();
        private readonly object notifyFirmwareUpdateLock = new object();
        private DeviceDataProvider.IDeviceDataProvider deviceDataProvider;

        public UpdatesMonitor(DeviceDataProvider.IDeviceDataProvider deviceDataProvider)
        {
            this.deviceDataProvider = deviceDataProvider;
            appFirmwareTimer = new RandomDelayTimer();
            // Not started here; until SetIntervalAndRestart runs, application and firmware checks
            // only happen through CheckForUpdates.
            appFirmwareTimer.Elapsed += UpdatesCheckTimer_Elapsed;

            configTimer = new RandomDelayTimer();
            configTimer.Interval = TimeSpan.FromMinutes(15);
            configTimer.RandomIntervalDeltaLimit = TimeSpan.FromMinutes(1);
            configTimer.RandomFirstDelayLimitMin = TimeSpan.FromMinutes(1);
            configTimer.RandomFirstDelayLimitMax = TimeSpan.FromMinutes(15);

            configTimer.Elapsed += ConfigCheckTimer_Elapsed;
            // Configuration checks run from construction on, whatever the update interval setting
            // says.
            configTimer.Start();
        }

        public void Stop()
        {
            appFirmwareTimer.Stop();
            configTimer.Stop();
        }

        public event Action OnDisplayAppUpdateScreen;
        public event Action<DeviceDataProvider.DeviceID> OnDisplayFirmwareUpdateScreen;
        public event Action OnFirmwareUpdateInfoChanged;
        public event Action OnApplicationUpdateInfoChanged;
        public event Action<DeviceExtended, DeviceDataProvider.IDeviceDataProvider> OnConfigUpdateAvailable;

        /// <summary>
        /// Starts true but every SetIntervalAndRestart call resets it; while true, retries,
        /// downloads and notifications are skipped.
        /// </summary>
        public bool isDeveloperFastInterval = true;   // Indicates that a short interval is used, e.g. for testing, avoid showing the notification

        /// <summary>
        /// Examples: "never" leaves the timer stopped; "Seconds_5" in a developer build gives 10 s;
        /// "Hour_48" gives 172800 s; "Hour_6", "Hour_x" or any other text gives 24 h and saves
        /// "Hour_24" back to the settings. "never" is matched case-insensitively, the "Hour_"
        /// prefix case-sensitively.
        /// </summary>
        public void SetIntervalAndRestart(string interval, bool withDelay)
        {
            // Stopped first so the old schedule never keeps running alongside the new one, and
            // stays stopped for "never".
            appFirmwareTimer.Stop();

            const string periodSettingStringPrefix = "Hour_";
            const string fastIntervalStringPrefix = "Seconds_";
            string periodSettingStringDefault = periodSettingStringPrefix + DEFAULT_INTERVAL.ToString();
            
            isDeveloperFastInterval = false;
            int timerIntervalSeconds;

            // value check
            if (interval.Equals("never", StringComparison.OrdinalIgnoreCase)) // never
            {
                timerIntervalSeconds = -1;
            }
            else if (IsDeveloperVersion() && interval.StartsWith(fastIntervalStringPrefix)) // seconds_10 (available only in developer versions)
            {
                // The number after the prefix is ignored; fast mode is always 10 seconds.
                timerIntervalSeconds = 10;
                isDeveloperFastInterval = true;
            }
            else if (interval.Length > periodSettingStringPrefix.Length && interval.Substring(0, periodSettingStringPrefix.Length).Equals(periodSettingStringPrefix))    // hours
            {
                int hours;
                if (!int.TryParse(interval.Substring(periodSettingStringPrefix.Length, interval.Length - periodSettingStringPrefix.Length), out hours))
                {
                    // overwrite custom value by default if parse failed
                    hours = DEFAULT_INTERVAL;
                    Settings.Default.UpdatesCheckInterval = periodSettingStringDefault;
                    Settings.Default.Save();
                }

                // min checks interval time check
                if (hours < DEFAULT_INTERVAL)
                {
                    // Values under 24 are raised to 24 and the corrected setting is saved.
                    hours = DEFAULT_INTERVAL;
                    Settings.Default.UpdatesCheckInterval = periodSettingStringDefault;
                    Settings.Default.Save();
                }

                // E.g. Hour_48 gives 48 * 60 * 60 = 172800 seconds.
                timerIntervalSeconds = hours * 60 * 60;
            }
            else                    // default handling of unexpected values
            {
                timerIntervalSeconds = DEFAULT_INTERVAL * 60 * 60;
                Settings.Default.UpdatesCheckInterval = periodSettingStringDefault;
                Settings.Default.Save();
            }


            // start timer
            if (timerIntervalSeconds > 0)
            {
                // A random first delay of 5 to 120 minutes is requested only when withDelay is set
                // outside fast mode; otherwise both limits are zero.
                if (withDelay && !isDeveloperFastInterval)
                {
                    appFirmwareTimer.RandomFirstDelayLimitMin = TimeSpan.FromMinutes(5);
                    appFirmwareTimer.RandomFirstDelayLimitMax = TimeSpan.FromMinutes(120);
                }
                else
                {
                    appFirmwareTimer.RandomFirstDelayLimitMin = appFirmwareTimer.RandomFirstDelayLimitMax = TimeSpan.FromMilliseconds(0);
                }

                appFirmwareTimer.Interval = TimeSpan.FromSeconds(timerIntervalSeconds);
                appFirmwareTimer.Start();
            }
        }

        /// <summary>
        /// Runs the same work as a timer tick on the calling thread, without touching the timer's
        /// schedule.
        /// </summary>
        public void CheckForUpdates()
        {
            UpdatesCheckTimer_Elapsed(appFirmwareTimer);
        }

        private void UpdatesCheckTimer_Elapsed(RandomDelayTimer sender)
        {
            logger.Trace("Entered function");
            var rand = new Random();
            // In fast mode the repeaters get no retries.
            int maxRepeatCount = isDeveloperFastInterval ? 0 : 5;

            new ExponentialBackoffTaskRepeater(() => RefreshApplicationUpdate())
                {
                    // Random.Next excludes its upper bound, so the timeslot falls between 900 and
                    // 1799 seconds.
                    Timeslot = TimeSpan.FromSeconds(rand.Next((int)TimeSpan.FromMinutes(15).TotalSeconds, (int)TimeSpan.FromMinutes(30).TotalSeconds)),
                    MaxRepeatCount = maxRepeatCount
                }
                .Start();

            // Each repeater captures one DeviceId, and RefreshDeviceUpdate re-reads the device by
            // that id when it runs.
            deviceDataProvider.GetDevices().ForEach(device =>
            {
                new ExponentialBackoffTaskRepeater(() => RefreshDeviceUpdate(device.DeviceId))
                {
                    Timeslot = TimeSpan.FromSeconds(rand.Next((int)TimeSpan.FromMinutes(15).TotalSeconds, (int)TimeSpan.FromMinutes(30).TotalSeconds)),
                    MaxRepeatCount = maxRepeatCount
                }
                .Start();
            });

            logger.Trace("Leaving function");
        }

        private void ConfigCheckTimer_Elapsed(RandomDelayTimer sender)
        {
            // For each connected device, download the updated configuration
            deviceDataProvider.GetDevices().ForEach(device =>
            {
                // Devices are handled one after another inside the timer callback.
                DeviceConfigUpdate(device);
            });
        }

        private void RefreshApplicationUpdate()
        {
            UpdatesInfoCache.RefreshApplicationUpdateInfo();
            var info = UpdatesInfoCache.GetApplicationUpdateInfo();
            lock (notifyApplicationUpdateLock)
            {
                if (info.State == VersionState.NewVersionAvailable)
                {
                    // A reported new version always notifies; otherwise the change event is raised
                    // only when a previously offered update disappeared from the server.
                    NotifyAboutApplicationUpdate(info.Link);
                }
                else if (info.Removed)
                {
                    OnApplicationUpdateInfoChanged?.Invoke();
                }
            }
        }

        private void RefreshDeviceUpdate(DeviceDataProvider.DeviceID deviceId)
        {
            var device = deviceDataProvider.GetDevice(deviceId);
            // Takes the first connected registration's IPUI, or null, which stops the cache from
            // checking the second (PP) firmware.
            var ipui = deviceDataProvider.GetRegistrations(deviceId).FirstOrDefault(r => r.isConnected)?.IPUI;
            UpdatesInfoCache.RefreshFirmwareUpdateInfo(device, ipui);
            var dev = device.AddUpdateInfo();

            lock (notifyFirmwareUpdateLock)
            {
                // FP and PP updates are notified separately, both with the parent device id so the
                // firmware screen opens for the same device.
                if (!String.IsNullOrEmpty(dev.NewFirmwareVersionFP))
                {
                    NotifyAboutFirmwareUpdate(dev.DeviceId, dev.modelNameFP);
                }
                if (!String.IsNullOrEmpty(dev.NewFirmwareVersionPP))
                {
                    NotifyAboutFirmwareUpdate(dev.DeviceId, dev.modelNamePP);
                }

                // Raised whenever FWRemovedFromServer is set on the refreshed device.
                if (dev.FWRemovedFromServer)
                {
                    OnFirmwareUpdateInfoChanged?.Invoke();
                }
            }
        }

        private void DeviceConfigUpdate(DeviceDataProvider.Device device)
        {
            var dev = device.AddUpdateInfo();
            // LoadConfigFromServer sets ConfigFromServerIsNew on dev, which the check below reads.
            UpdatesInfoCache.LoadConfigFromServer(dev, deviceDataProvider);
            if (dev.ConfigFromServerIsNew)
            {
                this.OnConfigUpdateAvailable?.Invoke(dev, this.deviceDataProvider);
            }
        }

        private void NotifyAboutApplicationUpdate(string newUrl)
        {
            // Outside fast mode the installer download starts into the user's temp folder before
            // the notification appears; the change event is raised in every case.
            if (!isDeveloperFastInterval)
            {
                // Using Environment.GetEnvironmentVariable instead of Path.GetTempPath, because the latter one returns "C:\Windows\TEMP\" if run as a service and the current user under account "LocalSystem"
                var fileName = Path.Combine(Environment.GetEnvironmentVariable("temp"), Path.GetFileName(newUrl));
                logger.Trace("Starting downloading the new application update");
                FileDownloader.StartDownload(newUrl, fileName);

                NotificationsHelper.Display(new[] { "Notification", "A new version of the application is available." },
                    (sender, e) => OnDisplayAppUpdateScreen?.Invoke());
            }

            OnApplicationUpdateInfoChanged?.Invoke();
        }

        private void NotifyAboutFirmwareUpdate(DeviceDataProvider.DeviceID parentDeviceId, string modelName)
        {
            if (!isDeveloperFastInterval)
            {
                // Falls back to the raw model name when no localized display name is found.
                string deviceName = EmbedResourceHandler.GetValue<EmbedResourceHandler.DeviceLocalization, string>(EmbedResourceHandler.Headphones, modelName)?.displayName ?? modelName;
                NotificationsHelper.Display(new[] { "Notification", $"A new version of firmware is available for {deviceName}." },
                    (sender, e) => OnDisplayFirmwareUpdateScreen?.Invoke(parentDeviceId));
            }

            OnFirmwareUpdateInfoChanged?.Invoke();
        }

        private bool IsDeveloperVersion()
        {
            string version = "";
            Program.GetVersionInfo(ref version);
            // Any version string starting with "0." counts as a developer build, which unlocks the
            // "Seconds_" interval.
            return version.StartsWith("0.");
        }
    }
}
