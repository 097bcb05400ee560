/*
 * Declares what a device back end must provide. It lists devices and looks them up by DeviceID,
 * reads and writes DeviceSettings, and runs maintenance commands and firmware update steps. It
 * sends per-call telephony commands tagged with a uint call id. It also exposes five events that
 * report config, call-control, headset-status and USB insert or remove notifications.
 */
using System.Collections.Generic;

namespace DeviceDataProvider
{
    public interface IDeviceDataProvider
    {
        List<DeviceLite> GetDevicesLite();

        List<Device> GetDevices();

        Device GetDevice(DeviceID deviceId);

        DeviceSettings GetSettings(DeviceID deviceId);

        /// <summary>
        /// Takes and returns a DeviceSettings whose leaf members are nullable and default to null,
        /// so a partly filled object can be passed.
        /// </summary>
        DeviceSettings UpdateSettings(DeviceID deviceId, DeviceSettings settings);

        void ClearRegistrations(DeviceID deviceId);

        void FactoryReset(DeviceID deviceId);

        void Restart(DeviceID deviceId);

        void StartFirmwareUpdate(DeviceID deviceId, string fwuFilePath);

        /// <summary>
        /// The returned status holds a nullable state and a percent that defaults to 0.
        /// </summary>
        FirmwareUpdateStatus GetFirmwareUpdateStatus(DeviceID deviceId);

        void StopFirmwareUpdate(DeviceID deviceId);

        void CompleteFirmwareUpdate(DeviceID deviceId);

        /// <summary>
        /// Works from a file path alone, with no device id.
        /// </summary>
        FirmwareInfo GetFirmwareInfo(string fwuFilePath);

        List<string> GetPhoneNames();

        /// <summary>
        /// Maps an endpoint's friendly name, looked up as a playback or recording device, to a
        /// DeviceID.
        /// </summary>
        DeviceID GetDeviceIdFromFriendlyName(string friendlyName, AudioDeviceType deviceType);

        string GetDefaultAudioDevice(AudioDeviceType deviceType);

        List<int> GetVoicePromptLanguages(DeviceID deviceId);

        List<Registration> GetRegistrations(DeviceID deviceId);

        /// <summary>
        /// Each call-control command names the device and a uint call id, the same id type carried
        /// in the call-control and headset-status event args.
        /// </summary>
        void RingOn(DeviceID deviceId, uint callId);
        
        void RingOff(DeviceID deviceId, uint callId);
        
        void HookOn(DeviceID deviceId, uint callId);
        
        void HookOff(DeviceID deviceId, uint callId);
        
        void MuteOn(DeviceID deviceId, uint callId);
        
        void MuteOff(DeviceID deviceId, uint callId);
        
        void Hold(DeviceID deviceId, uint callId);
        
        void Unhold(DeviceID deviceId, uint callId);

        event ConfigMessageHandler OnConfigMessage;
        event CallControlMessageHandler OnCallControlMessage;
        event UpdateHeadsetStatusMessageHandler OnUpdateHeadsetStatusMessage;
        /// <summary>
        /// Insert and remove share UsbDeviceEventHandler, whose args carry only the DeviceID.
        /// </summary>
        event UsbDeviceEventHandler OnDeviceInserted;
        event UsbDeviceEventHandler OnDeviceRemoved;
    }
}
