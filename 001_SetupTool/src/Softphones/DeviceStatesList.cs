using DeviceDataProvider;
using SetupTool.CallControl;
using System.Collections.Concurrent;

namespace SetupTool.Softphones
{
    /// <summary>
    /// Holds one call state per headset, created on first request so callers never get null from
    /// Get.
    /// </summary>
    public class DeviceStatesList
    {
        private readonly ConcurrentDictionary<DeviceID, DeviceMultiCallState> deviceStatusDic;
        private readonly IDeviceDataProvider deviceDataProvider; 
        
        public DeviceStatesList(IDeviceDataProvider deviceDataProvider) 
        {
            this.deviceDataProvider = deviceDataProvider;

            deviceStatusDic = new ConcurrentDictionary<DeviceID, DeviceMultiCallState>();
        }

        public DeviceMultiCallState Get(DeviceID deviceId)
        {
            // Two threads may both miss here; TryAdd lets only one insert win, and the second
            // lookup returns whichever instance is stored.
            if (!deviceStatusDic.TryGetValue(deviceId, out DeviceMultiCallState deviceStatus))
            {
                deviceStatusDic.TryAdd(deviceId, new DeviceMultiCallState(deviceId, deviceDataProvider));
            }

            deviceStatusDic.TryGetValue(deviceId, out deviceStatus);
            return deviceStatus;
        }

        public void Remove(DeviceID deviceId)
        {
            deviceStatusDic.TryRemove(deviceId, out _);
        }
    }
}
