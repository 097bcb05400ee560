// Stand-in for the maker's USB HID library (UsbHid): the HID side of a simulated headset base
// (see SimulatedBase.cs). There is no USB here; each base is a file.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UsbHid
{
    public class HidDevice
    {
        public string devicePath;
        public string serialNumber;
        public int OutputReportLength = 64;
        public Guid ContainerId;

        /// <summary>The plugged bases with this vendor and product id, as objects of the given type.</summary>
        public static IEnumerable<HidDevice> FindDevice(int vid, int pid, Type type)
        {
            return HsHid.SimulatedBase.Present()
                .Where(b => b.VendorId == vid && b.ProductId == pid)
                .Select(b => b.CreateDevice(type))
                .ToList();
        }
    }

    public static class Win32Usb
    {
        public static readonly NAudio.CoreAudioApi.PropertyKey PKEY_Device_ContainerId =
            new NAudio.CoreAudioApi.PropertyKey(new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), 2);
    }
}
