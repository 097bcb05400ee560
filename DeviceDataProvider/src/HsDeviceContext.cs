using HeadsetApi;


namespace DeviceDataProvider
{
    /// <summary>
    /// Groups one device's serial number with its HeadsetApi objects and a ping timer.
    /// </summary>
    public class HsDeviceContext
    {
        public string serialNumber; // IPUI or Serial number
        public HsConfiguration config;
        public HsUpdateStatus updateStatus;
        public HsCallControl callControl;
        public HsTargetTrace targetTrace;
        public System.Timers.Timer pingTimer;
    }
}
