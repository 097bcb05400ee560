using SetupTool.Properties;
using SetupTool.Updates;
using Xunit;

namespace SetupTool.Tests
{
    public class UpdatesMonitorTests
    {
        [Fact]
        public void IntervalRulesForHoursSecondsNeverAndBadValues()
        {
            var monitor = new UpdatesMonitor(new TestDeviceDataProvider());
            try
            {
                Settings.Default.UpdatesCheckInterval = "Hour_48";
                monitor.SetIntervalAndRestart("Hour_48", false);
                Assert.Equal("Hour_48", Settings.Default.UpdatesCheckInterval);

                monitor.SetIntervalAndRestart("Hour_6", false);
                Assert.Equal("Hour_24", Settings.Default.UpdatesCheckInterval);

                Settings.Default.UpdatesCheckInterval = "never";
                monitor.SetIntervalAndRestart("never", false);
                Assert.Equal("never", Settings.Default.UpdatesCheckInterval);

                // This is a developer version (0.x), so a seconds interval is taken as it is.
                monitor.SetIntervalAndRestart("Seconds_10", false);
                Assert.True(monitor.isDeveloperFastInterval);
                Assert.Equal("never", Settings.Default.UpdatesCheckInterval);

                monitor.SetIntervalAndRestart("Hour_x", false);
                Assert.False(monitor.isDeveloperFastInterval);
                Assert.Equal("Hour_24", Settings.Default.UpdatesCheckInterval);

                Settings.Default.UpdatesCheckInterval = "soon";
                monitor.SetIntervalAndRestart("soon", false);
                Assert.Equal("Hour_24", Settings.Default.UpdatesCheckInterval);
            }
            finally
            {
                monitor.Stop();
            }
        }
    }
}
