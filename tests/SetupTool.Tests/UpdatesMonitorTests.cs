/*
 * Tests UpdatesMonitor.SetIntervalAndRestart. A Seconds_N value runs the checks at once against a
 * live server and raises both change events. Hour values, never and bad values are each either
 * kept or replaced by Hour_24 in Settings.Default.UpdatesCheckInterval. Each test stops its
 * monitor in finally, so no monitor keeps running into later tests.
 */
using SetupTool.Models;
using SetupTool.Properties;
using SetupTool.Updates;
using Xunit;

namespace SetupTool.Tests
{
    public class UpdatesMonitorTests
    {
        [Fact]
        public void DeveloperSecondsIntervalRunsTheChecksAtOnceAndRaisesTheirEvents()
        {
            using (var server = new UpdateServer())
            {
                UpdateChecker.UpdateServerUrl = server.Url;
                server.Serve("setupTool/9.0.0/SetupTool-9.0.0.sh");
                server.Serve("firmware/7451/usb/1.5.0/base.fwu");
                // Fresh plugs the sample base, so the firmware check has a device to match the
                // served 7451 file against.
                var monitor = new UpdatesMonitor(SharedProvider.Fresh());
                int applicationChanged = 0, firmwareChanged = 0;
                monitor.OnApplicationUpdateInfoChanged += () => applicationChanged++;
                monitor.OnFirmwareUpdateInfoChanged += () => firmwareChanged++;
                try
                {
                    // Version 0.9.0 is a developer version: Seconds_N checks every 10 s, with no first delay.
                    monitor.SetIntervalAndRestart("Seconds_5", true);
                    // A Seconds_ value on this version switches the monitor to its developer fast
                    // interval.
                    Assert.True(monitor.isDeveloperFastInterval);
                    Assert.True(Bases.WaitUntil(() => applicationChanged > 0 && firmwareChanged > 0, 10000));
                    // 9.0.0 is newer than the running 0.9.0, so the application info reads
                    // NewVersionAvailable.
                    Assert.Equal(VersionState.NewVersionAvailable, UpdatesInfoCache.GetApplicationUpdateInfo().State);
                }
                finally
                {
                    monitor.Stop();
                    UpdatesInfoCache.RemoveCacheForDevice(SharedProvider.Id);
                }
            }
        }

        [Fact]
        public void IntervalRulesForHoursNeverAndBadValues()
        {
            // With the start delay, so no check runs during the test.
            var monitor = new UpdatesMonitor(new TestDeviceDataProvider());
            try
            {
                Settings.Default.UpdatesCheckInterval = "Hour_48";
                monitor.SetIntervalAndRestart("Hour_48", true);
                // Hour_48 is kept as given.
                Assert.Equal("Hour_48", Settings.Default.UpdatesCheckInterval);

                monitor.SetIntervalAndRestart("Hour_6", true);
                // Hour_6 is not kept, and the setting falls back to Hour_24.
                Assert.Equal("Hour_24", Settings.Default.UpdatesCheckInterval);

                Settings.Default.UpdatesCheckInterval = "never";
                monitor.SetIntervalAndRestart("never", true);
                // never is kept, so checks can be turned off.
                Assert.Equal("never", Settings.Default.UpdatesCheckInterval);

                // An hour value without a number is not a developer interval and also falls back
                // to Hour_24.
                monitor.SetIntervalAndRestart("Hour_x", true);
                Assert.False(monitor.isDeveloperFastInterval);
                Assert.Equal("Hour_24", Settings.Default.UpdatesCheckInterval);

                // An unknown value written straight into the settings is replaced by Hour_24 as
                // well.
                Settings.Default.UpdatesCheckInterval = "soon";
                monitor.SetIntervalAndRestart("soon", true);
                Assert.Equal("Hour_24", Settings.Default.UpdatesCheckInterval);
            }
            finally
            {
                monitor.Stop();
            }
        }
    }
}
