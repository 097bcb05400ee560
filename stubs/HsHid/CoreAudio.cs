// Stand-in for NAudio.CoreAudioApi (package NAudio.Wasapi), which wraps Windows' Core Audio
// endpoint service; there is none here. Each plugged simulated base (SimulatedBase.cs) shows as one
// render and one capture endpoint, named by the "audio" line of its file and connected to its USB
// device (instance id USB\VID_xxxx&PID_xxxx\<serial>, with the base's container id). The default
// endpoint is the first plugged base's. Setting Mute records "mute.<render|capture>=True|False" in
// the base's file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using HsHid;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    [Flags]
    public enum DeviceState { Active = 1 }

    public enum Role { Multimedia = 1 }

    public struct PropertyKey
    {
        public Guid formatId;
        public int propertyId;

        public PropertyKey(Guid formatId, int propertyId)
        {
            this.formatId = formatId;
            this.propertyId = propertyId;
        }
    }

    public class MMDeviceEnumerator : IDisposable
    {
        private const int ElementNotFound = unchecked((int)0x80070490);

        private static IEnumerable<SimulatedBase> WithAudio() => SimulatedBase.Present().Where(b => b.AudioName != null);

        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) =>
            WithAudio().Where(b => stateMask.HasFlag(DeviceState.Active))
                .SelectMany(b => new[] { DataFlow.Render, DataFlow.Capture }.Where(f => dataFlow == DataFlow.All || f == dataFlow).Select(f => new MMDevice(b, f)))
                .ToList();

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            var first = WithAudio().FirstOrDefault() ?? throw new COMException("No audio endpoint", ElementNotFound);
            return new MMDevice(first, dataFlow);
        }

        /// <summary>The USB device with this instance id.</summary>
        public MMDevice GetDevice(string id) =>
            SimulatedBase.Present().Select(b => new MMDevice(b, DataFlow.All)).FirstOrDefault(d => d.InstanceId == id)
            ?? throw new COMException("No device " + id, ElementNotFound);

        public void Dispose() { }
    }

    public class MMDevice : IDisposable
    {
        private readonly SimulatedBase device;
        private readonly DataFlow dataFlow;

        internal MMDevice(SimulatedBase device, DataFlow dataFlow)
        {
            this.device = device;
            this.dataFlow = dataFlow;
        }

        public string FriendlyName => device.AudioName;
        public string InstanceId => $@"USB\VID_{device.VendorId:X4}&PID_{device.ProductId:X4}\{device.SerialNumber}";
        public DeviceTopology DeviceTopology => new DeviceTopology(InstanceId);
        public PropertyStore Properties => new PropertyStore(device);
        public AudioEndpointVolume AudioEndpointVolume => new AudioEndpointVolume(device, "mute." + dataFlow.ToString().ToLowerInvariant());

        public void Dispose() { }
    }

    public class DeviceTopology
    {
        private readonly string usbDeviceId;

        internal DeviceTopology(string usbDeviceId) { this.usbDeviceId = usbDeviceId; }

        /// <summary>An endpoint's one connector leads to its USB device.</summary>
        public Connector GetConnector(int index) => new Connector(usbDeviceId);
    }

    public class Connector
    {
        internal Connector(string connectedToDeviceId) { ConnectedToDeviceId = connectedToDeviceId; }

        public string ConnectedToDeviceId { get; }
    }

    public class PropertyStore
    {
        private readonly SimulatedBase device;

        internal PropertyStore(SimulatedBase device) { this.device = device; }

        /// <summary>The container id; null for any other key.</summary>
        public PropertyStoreProperty this[PropertyKey key] =>
            key.Equals(UsbHid.Win32Usb.PKEY_Device_ContainerId) ? new PropertyStoreProperty(device.ContainerId) : null;
    }

    public class PropertyStoreProperty
    {
        internal PropertyStoreProperty(object value) { Value = value; }

        public object Value { get; }
    }

    public class AudioEndpointVolume
    {
        private readonly SimulatedBase device;
        private readonly string key;

        internal AudioEndpointVolume(SimulatedBase device, string key)
        {
            this.device = device;
            this.key = key;
        }

        public bool Mute
        {
            get => device.Get(key) == bool.TrueString;
            set => device.Set(key, value.ToString());
        }
    }
}
