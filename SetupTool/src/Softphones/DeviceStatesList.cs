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
            // Two threads may both miss here; GetOrAdd lets only one insert win and returns
            // whichever instance is stored, even if another thread removes it meanwhile.
            if (!deviceStatusDic.TryGetValue(deviceId, out DeviceMultiCallState deviceStatus))
            {
                deviceStatus = deviceStatusDic.GetOrAdd(deviceId, new DeviceMultiCallState(deviceId, deviceDataProvider));
            }

            return deviceStatus;
        }

        public void Remove(DeviceID deviceId)
        {
            deviceStatusDic.TryRemove(deviceId, out _);
        }
    }
}
