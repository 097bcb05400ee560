using SetupTool.Properties;
using SetupTool.Updates;
using Xunit;

namespace SetupTool.Tests
{
    public class UpdatesMonitorTests
    {
        [Fact]
        public void IntervalRulesForHoursNeverAndBadValues()
        {
            // With the start delay, so no check runs during the test.
            var monitor = new UpdatesMonitor(new TestDeviceDataProvider());
            try
            {
                Settings.Default.UpdatesCheckInterval = "Hour_48";
                monitor.SetIntervalAndRestart("Hour_48", true);
                Assert.Equal("Hour_48", Settings.Default.UpdatesCheckInterval);

                monitor.SetIntervalAndRestart("Hour_6", true);
                Assert.Equal("Hour_24", Settings.Default.UpdatesCheckInterval);

                Settings.Default.UpdatesCheckInterval = "never";
                monitor.SetIntervalAndRestart("never", true);
                Assert.Equal("never", Settings.Default.UpdatesCheckInterval);

                monitor.SetIntervalAndRestart("Hour_x", true);
                Assert.False(monitor.isDeveloperFastInterval);
                Assert.Equal("Hour_24", Settings.Default.UpdatesCheckInterval);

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
