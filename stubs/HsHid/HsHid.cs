// Stand-in for the maker's headset HID library (HsHid): device monitor and mail transport to a
// simulated headset base (see SimulatedBase.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace HsHid
{
    public class HidDeviceEventArgs : EventArgs
    {
        public string devicePath;
        public string serialNumber;
        /// <summary>False while the first enumeration runs, true for devices plugged later.</summary>
        public bool enumDone;
    }

    public delegate void HidDeviceEventHandler(HidDeviceEventArgs args);
    public delegate void HidEnumerationDoneHandler();

    public class HsHidDevice : UsbHid.HidDevice
    {
        public delegate void MailReceivedHandler(byte[] data, HsHidDevice device);
        public delegate void MailSendErrorHandler(HsHidDevice device, string message);

        public string DevType;
        public event MailReceivedHandler MailReceivedEvent;
        public event MailSendErrorHandler MailSendErrorEvent;
        private bool open;

        public bool Initialize()
        {
            var simulatedBase = SimulatedBase.Find(serialNumber);
            open = simulatedBase != null && simulatedBase.Open(this);
            return open;
        }

        public void Close()
        {
            open = false;
            SimulatedBase.Find(serialNumber)?.Close(this);
        }

        /// <summary>Sends one mail to the base; false when the device is closed or gone.</summary>
        public bool Write(byte reportId, byte channel, byte[] data)
        {
            var simulatedBase = SimulatedBase.Find(serialNumber);
            if (!open || simulatedBase == null || !simulatedBase.Receive(data))
            {
                MailSendErrorEvent?.Invoke(this, $"Mail of {data?.Length ?? 0} bytes not sent to {serialNumber}");
                return false;
            }
            return true;
        }

        internal void Deliver(byte[] data)
        {
            MailReceivedEvent?.Invoke(data, this);
        }
    }

    /// <summary>
    /// Watches the folder of simulated bases: raises inserted and removed events as base files
    /// come and go, and plays the button presses written for a base.
    /// </summary>
    public class HsHidMonitor
    {
        public event HidDeviceEventHandler OnHidDeviceInserted;
        public event HidDeviceEventHandler OnHidDeviceRemoved;
        public event HidEnumerationDoneHandler OnHidEnumerationDone;
        private readonly bool notifyEnumeration;
        private readonly HashSet<string> known = new HashSet<string>();
        private Thread thread;

        public HsHidMonitor(bool notifyEnumeration)
        {
            this.notifyEnumeration = notifyEnumeration;
        }

        public static List<HsHidDevice> FindCompatibleHidDevices()
        {
            return SimulatedBase.Present().Select(b => (HsHidDevice)b.CreateDevice(typeof(HsHidDevice))).ToList();
        }

        public void Start()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "HsHidMonitor" };
            thread.Start();
        }

        private void Run()
        {
            bool enumDone = false;
            while (true)
            {
                var present = SimulatedBase.Present().ToDictionary(b => b.SerialNumber);
                foreach (var serial in known.Where(s => !present.ContainsKey(s)).ToList())
                {
                    known.Remove(serial);
                    OnHidDeviceRemoved?.Invoke(new HidDeviceEventArgs { devicePath = SimulatedBase.PathOf(serial), serialNumber = serial, enumDone = true });
                }
                foreach (var b in present.Values.Where(b => !known.Contains(b.SerialNumber)))
                {
                    known.Add(b.SerialNumber);
                    OnHidDeviceInserted?.Invoke(new HidDeviceEventArgs { devicePath = b.Path, serialNumber = b.SerialNumber, enumDone = enumDone });
                }
                if (!enumDone)
                {
                    enumDone = true;
                    if (notifyEnumeration) OnHidEnumerationDone?.Invoke();
                }
                foreach (var b in present.Values) b.PlayPresses();
                Thread.Sleep(200);
            }
        }
    }
}
