using DeviceDataProvider;

namespace SetupTool.Tests
{
    /// <summary>
    /// One HsDeviceDataProvider for the whole run (its device monitor never stops), watching a
    /// folder where each test plugs a fresh sample base.
    /// </summary>
    public static class SharedProvider
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "hsbase-provider-" + Guid.NewGuid().ToString("N"));
        public static readonly DeviceID Id = DeviceID.FromSerialNumber(Bases.Serial);
        private static HsDeviceDataProvider provider;

        public static HsDeviceDataProvider Fresh()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("HSBASE_DIR", Folder);
            Environment.SetEnvironmentVariable("FWU_STEP_MS", "60");
            Bases.Plug();
            File.Delete(Path.Combine(Folder, Bases.Serial + ".log"));
            provider = provider ?? new HsDeviceDataProvider();
            provider.GetDevicesLite();
            // The native updater is process-wide and HeadsetApiTests drive it directly, so the
            // provider sets it up again (callbacks and device) at its next firmware call.
            typeof(HsDeviceDataProvider).GetField("lastFWUDeviceId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(provider, new DeviceID());
            // A base that was restarted is back once the provider has its context again.
            Bases.WaitUntil(() => { try { return provider.GetDevice(Id) != null; } catch (DeviceDataProviderException) { return false; } });
            return provider;
        }
    }
}
