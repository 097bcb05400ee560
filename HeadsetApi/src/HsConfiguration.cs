/*
 * Keeps a local copy of one selected base's configuration and sends its EHS, voice-prompt,
 * registration, time and tool requests. Each operation goes through HsCommunication.Request with a
 * CfgOp and returns the status from the base's confirm, or a local status when a check fails
 * before anything is sent. HsSelectDevice must succeed first, as it sets SelectedDevice and
 * subscribes to configuration events. HsConfiguration_GetConfigFromDevice must run before settings
 * are got, set or sent. HsConfiguration_GetEhsInfo feeds the phone-name lookup, and
 * HsConfiguration_GetLanguageIdsFromDevice feeds the voice-prompt calls through per-instance
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace HeadsetApi
{
    /// <summary>
    /// Configuration of one selected base. The whole config is read once
    /// (HsConfiguration_GetConfigFromDevice), values are got and set in that copy, and the changes
    /// are sent back once (HsConfiguration_SendConfigToDevice). Each config entry holds its value
    /// and the exclusive bound of its valid values, as the base reports them.
    /// </summary>
    public class HsConfiguration : HsCommunication
    {
        /// <summary>
        /// Gets the serial number of the base and the status byte of a configuration event mail.
        /// </summary>
        public delegate void CfgMsgDelegate(string serialNumber, UsbCfgApiStatusType status);
        public event CfgMsgDelegate CfgMsgEvent;

        /// <summary>The EHS phone name last given to the base.</summary>
        public string setPhoneName;

        private const int NotSupported = 0xFE;
        /// <summary>
        /// Maps each setting id to a two-byte array [current value, exclusive bound];
        /// HsConfiguration_SetSetting writes into that array in place.
        /// </summary>
        private readonly Dictionary<UsbCfgApiSettingsType, byte[]> config = new Dictionary<UsbCfgApiSettingsType, byte[]>();
        /// <summary>
        /// Ids whose value was set since the last read or successful send; only these are sent to
        /// the base.
        /// </summary>
        private readonly HashSet<UsbCfgApiSettingsType> changed = new HashSet<UsbCfgApiSettingsType>();
        /// <summary>
        /// Zero means the base has no EHS settings; it also starts at zero, so the phone lookup
        /// reports API_EHS_NOT_SUPPORTED until HsConfiguration_GetEhsInfo has run.
        /// </summary>
        private int ehsSettingsSize;
        private string ehsPhoneName = string.Empty;
        /// <summary>
        /// Position in the list is the index the base uses, and the value is that language's LCID.
        /// </summary>
        private List<int> languageMap = new List<int>();
        /// <summary>
        /// Holds [OS byte, ASCII version]; it stays null until HsConfiguration_SaveToolInfo runs.
        /// </summary>
        private byte[] toolInfo;

        public static UsbCfgApiStatusType FindCompatibleDevices(ref List<DeviceInfo> Devices, Func<string, bool> skip)
        {
            Devices = FindDevices(skip);
            return Devices.Count == 0 ? UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES : UsbCfgApiStatusType.SUCCESS;
        }

        public static UsbCfgApiStatusType FindCompatibleDevicesLite(ref List<DeviceInfo> Devices)
        {
            // Lite devices carry only the serial number and the HID device type, without further
            // configuration reads beyond the compatibility check.
            Devices = FindDevices(lite: true);
            return Devices.Count == 0 ? UsbCfgApiStatusType.NO_COMPATIBLE_DEVICES : UsbCfgApiStatusType.SUCCESS;
        }

        public UsbCfgApiStatusType HsSelectDevice(DeviceInfo Device)
        {
            UsbCfgApiStatusType status = SelectDevice(Device);
            if (status == UsbCfgApiStatusType.SUCCESS)
            {
                // The event handler is attached only after a successful selection, so events come
                // from the device now held in SelectedDevice.
                SelectedDevice.MailReceivedEvent += OnConfigMail;
            }
            return status;
        }

        private void OnConfigMail(byte[] data, HsHid.HsHidDevice device)
        {
            // An event mail is [type u16, status], hence three bytes at least; confirm mails also
            // reach this handler and are dropped by the type check.
            if (data.Length >= 3 && BitConverter.ToUInt16(data, 0) == CfgEventMail)
            {
                logger.Info("Configuration event {0} from {1} ({2})", (UsbCfgApiStatusType)data[2], DeviceTypeVariantString(device), device.serialNumber);
                CfgMsgEvent?.Invoke(device.serialNumber, (UsbCfgApiStatusType)data[2]);
            }
        }

        /// <summary>Information of the selected device; its SerialNumber is null when the device does not answer.</summary>
        public UsbCfgApiStatusType GetHeadsetDeviceInfo(ref DeviceInfo Device)
        {
            // ReadItem gives null on no response, no access or any non-OK status, so one probe
            // decides whether the full read is attempted.
            if (SelectedDevice == null || ReadItem(SelectedDevice, ConfDeviceInfoType.DEVICE_TYPE_WIRED) == null)
            {
                Device = new DeviceInfo();
                return UsbCfgApiStatusType.API_NO_RESPONSE;
            }
            Device = ReadDeviceInfo(SelectedDevice);
            return UsbCfgApiStatusType.API_STATUS_OK;
        }

        public UsbCfgApiStatusType HsConfiguration_GetConfigFromDevice()
        {
            var status = Request(SelectedDevice, CfgOp.GetConfig, new byte[0], out byte[] answer);
            if (status != UsbCfgApiStatusType.API_STATUS_OK)
            {
                return status;
            }
            // Cleared only after a successful read, so a failed read keeps the earlier copy and
            // its pending changes.
            config.Clear();
            changed.Clear();
            // The answer is a run of [id, value, bound] triples; for example, 7 bytes give entries
            // at 0 and 3, then 8 < 7 fails and the stray byte is ignored. A repeated id keeps its
            // last triple.
            for (int i = 0; i + 2 < answer.Length; i += 3)
            {
                config[(UsbCfgApiSettingsType)answer[i]] = new[] { answer[i + 1], answer[i + 2] };
            }
            return status;
        }

        /// <summary>The value of a setting in the read config; 0xFE when the base has no such setting.</summary>
        public int HsConfiguration_GetSetting(UsbCfgApiSettingsType setting)
        {
            return config.TryGetValue(setting, out byte[] entry) ? entry[0] : NotSupported;
        }

        public UsbCfgApiStatusType HsConfiguration_SetSetting(UsbCfgApiSettingsType setting, int value)
        {
            if (!config.TryGetValue(setting, out byte[] entry))
            {
                return UsbCfgApiStatusType.API_SET_ID_INVALID;
            }
            // The bound is exclusive: an entry [1, 3] accepts 0, 1 and 2 and rejects 3, and a
            // bound of 0 rejects every value.
            if (value < 0 || value >= entry[1])
            {
                return UsbCfgApiStatusType.API_PARAMETER_INVALID;
            }
            // The comparison is with the current value, not the one read, so setting a value back
            // keeps the id in changed and resends it.
            if (entry[0] != value)
            {
                entry[0] = (byte)value;
                changed.Add(setting);
            }
            return UsbCfgApiStatusType.API_STATUS_OK;
        }

        public UsbCfgApiStatusType HsConfiguration_SendConfigToDevice()
        {
            if (changed.Count == 0)
            {
                return UsbCfgApiStatusType.API_STATUS_OK;
            }
            // Arguments are [id, value] pairs in the set's enumeration order; for example, two
            // changed settings give four bytes.
            var args = changed.SelectMany(s => new[] { (byte)s, config[s][0] }).ToArray();
            var status = Request(SelectedDevice, CfgOp.SetConfig, args, out _);
            if (status == UsbCfgApiStatusType.API_STATUS_OK)
            {
                // On failure the pending ids stay, so the next call sends them again.
                changed.Clear();
            }
            return status;
        }

        public UsbCfgApiStatusType HsConfiguration_GetEhsInfo()
        {
            // Only transport failures are passed on; any other non-OK status leaves the size at 0,
            // and the method still returns OK.
            var status = Request(SelectedDevice, CfgOp.DeviceInfo, new[] { (byte)ConfDeviceInfoType.EHS_SIZE_OF_EHS_SETTINGS }, out byte[] size);
            if (status == UsbCfgApiStatusType.API_NO_RESPONSE || status == UsbCfgApiStatusType.API_DEVICE_NOACCESS)
            {
                return status;
            }
            ehsSettingsSize = status == UsbCfgApiStatusType.API_STATUS_OK && size.Length > 0 ? size[0] : 0;
            // ReadText gives an empty string when the base does not answer with the model, which
            // the lookup reports as API_EHS_PHONEMODEL_NOT_FOUND.
            ehsPhoneName = ReadText(SelectedDevice, ConfDeviceInfoType.EHS_PHONE_MODEL);
            return UsbCfgApiStatusType.API_STATUS_OK;
        }

        /// <summary>The base's EHS phone and its slider position from the EHS phone database.</summary>
        public UsbCfgApiStatusType HsConfiguration_GetPhoneNameAndSliderPos(ref string phoneName, ref string sliderPosition)
        {
            if (ehsSettingsSize == 0)
            {
                return UsbCfgApiStatusType.API_EHS_NOT_SUPPORTED;
            }
            // EhsSetting reads the file anew on each call, so edits to the database apply without
            // a restart.
            var database = new EhsSetting();
            if (!database.Exists)
            {
                return UsbCfgApiStatusType.API_EXTERNAL_EHS_DATABASE_MISSING;
            }
            if (string.IsNullOrEmpty(ehsPhoneName))
            {
                return UsbCfgApiStatusType.API_EHS_PHONEMODEL_NOT_FOUND;
            }
            // The name is passed out before the slider check, so the caller gets it even when
            // API_SLIDER_POSITION_NOT_FOUND follows.
            phoneName = ehsPhoneName;
            sliderPosition = database.getSliderPositionFromName(ehsPhoneName);
            return sliderPosition == string.Empty ? UsbCfgApiStatusType.API_SLIDER_POSITION_NOT_FOUND : UsbCfgApiStatusType.API_STATUS_OK;
        }

        public UsbCfgApiStatusType HsConfiguration_SendSetEhsConfigInd(string phoneName)
        {
            // Null means the phone is absent or has no Protocol attribute; a Protocol that names
            // no ConfEhsProtocolType makes Enum.Parse throw.
            var protocol = new EhsSetting().getProtocolFromName(phoneName);
            if (protocol == null)
            {
                return UsbCfgApiStatusType.API_EHS_PHONENAME_NOT_FOUND;
            }
            // The arguments are [protocol byte, ASCII name], with no length byte or terminator.
            var args = new[] { (byte)protocol }.Concat(Encoding.ASCII.GetBytes(phoneName)).ToArray();
            return EhsStatus(Request(SelectedDevice, CfgOp.SetEhsConfig, args, out _));
        }

        public UsbCfgApiStatusType HsConfiguration_SendSetEhsAudioConfigInd(string phoneName)
        {
            var protocol = new EhsSetting().getProtocolFromName(phoneName);
            if (protocol == null)
            {
                return UsbCfgApiStatusType.API_EHS_PHONENAME_NOT_FOUND;
            }
            return EhsStatus(Request(SelectedDevice, CfgOp.SetEhsAudioConfig, new[] { (byte)protocol }, out _));
        }

        private static UsbCfgApiStatusType EhsStatus(UsbCfgApiStatusType status)
        {
            // Any status other than OK or no response, including no access, is reported as
            // API_EHS_SETTINGS_NOT_SET.
            return status == UsbCfgApiStatusType.API_STATUS_OK || status == UsbCfgApiStatusType.API_NO_RESPONSE
                ? status : UsbCfgApiStatusType.API_EHS_SETTINGS_NOT_SET;
        }

        /// <summary>Reads the LCIDs of the base's voice-prompt languages; a base without them has an empty map.</summary>
        public UsbCfgApiStatusType HsConfiguration_GetLanguageIdsFromDevice()
        {
            // The map is emptied first, so a failed read leaves the voice-prompt calls reporting
            // API_VP_LANGUAGE_NOT_SUPPORTED.
            languageMap = new List<int>();
            var status = Request(SelectedDevice, CfgOp.DeviceInfo, new[] { (byte)ConfDeviceInfoType.NO_LANGUAGE_IDS }, out byte[] count);
            if (status == UsbCfgApiStatusType.API_NO_RESPONSE || status == UsbCfgApiStatusType.API_DEVICE_NOACCESS)
            {
                return status;
            }
            // A base that reports zero languages, or refuses the count, counts as having none
            // rather than as an error.
            if (status != UsbCfgApiStatusType.API_STATUS_OK || count.Length == 0 || count[0] == 0)
            {
                return UsbCfgApiStatusType.API_STATUS_OK;
            }
            var ids = ReadItem(SelectedDevice, ConfDeviceInfoType.LANGUAGE_IDENTIFIERS);
            // Two bytes per LCID: a count of 3 needs exactly 6 bytes.
            if (ids == null || ids.Length != 2 * count[0])
            {
                return UsbCfgApiStatusType.API_VP_LANGUAGE_MAP_INVALID;
            }
            // BitConverter uses the machine's byte order; on little-endian hardware, bytes 0x09
            // 0x04 give 0x0409, which is 1033.
            languageMap = Enumerable.Range(0, count[0]).Select(i => (int)BitConverter.ToUInt16(ids, 2 * i)).ToList();
            return UsbCfgApiStatusType.API_STATUS_OK;
        }

        public List<int> HsConfiguration_GetLastVoicePromptLanguageMap()
        {
            // Returns a copy, so callers cannot change the map the index lookups use.
            return new List<int>(languageMap);
        }

        public UsbCfgApiStatusType HsConfiguration_GetVoicePromptLanguage(ref int? lcid)
        {
            if (languageMap.Count == 0)
            {
                return UsbCfgApiStatusType.API_VP_LANGUAGE_NOT_SUPPORTED;
            }
            var status = Request(SelectedDevice, CfgOp.GetVpLanguage, new byte[0], out byte[] index);
            if (status != UsbCfgApiStatusType.API_STATUS_OK)
            {
                return status;
            }
            // The base answers with an index into the map, not with an LCID.
            if (index.Length == 0 || index[0] >= languageMap.Count)
            {
                return UsbCfgApiStatusType.API_VP_LANGUAGE_NOT_FOUND;
            }
            lcid = languageMap[index[0]];
            return status;
        }

        public UsbCfgApiStatusType HsConfiguration_SetVoicePromptLanguage(int? lcid)
        {
            if (languageMap.Count == 0)
            {
                return UsbCfgApiStatusType.API_VP_LANGUAGE_NOT_SUPPORTED;
            }
            // A null LCID gives -1; with duplicate LCIDs, the first index is used.
            int index = lcid.HasValue ? languageMap.IndexOf(lcid.Value) : -1;
            if (index < 0)
            {
                return UsbCfgApiStatusType.API_VP_LCID_NOT_FOUND;
            }
            // The count arrives in one byte, so the index always fits in a byte.
            return Request(SelectedDevice, CfgOp.SetVpLanguage, new[] { (byte)index }, out _);
        }

        public UsbCfgApiStatusType HsConfiguration_GetRegistrationsList(ref List<RegistrationInfo> registrations)
        {
            // The arguments are [registration index, item]; the count is asked for with index 0.
            var status = Request(SelectedDevice, CfgOp.RegistrationInfo, new byte[] { 0, (byte)ConfRegistrationInfoType.NUM_REGISTRATIONS }, out byte[] count);
            if (status != UsbCfgApiStatusType.API_STATUS_OK)
            {
                return status;
            }
            registrations = new List<RegistrationInfo>();
            // Each registration takes three requests, and the byte loop is bounded by the one-byte
            // count, so there are at most 255 registrations.
            for (byte i = 0; i < count[0]; i++)
            {
                byte[] deviceId, ipui, connected;
                // Short-circuiting leaves in status the first failing request's status; the list
                // already given to the caller keeps the registrations read before it.
                if ((status = Request(SelectedDevice, CfgOp.RegistrationInfo, new[] { i, (byte)ConfRegistrationInfoType.DEVICE_ID }, out deviceId)) != UsbCfgApiStatusType.API_STATUS_OK
                    || (status = Request(SelectedDevice, CfgOp.RegistrationInfo, new[] { i, (byte)ConfRegistrationInfoType.IPUI }, out ipui)) != UsbCfgApiStatusType.API_STATUS_OK
                    || (status = Request(SelectedDevice, CfgOp.RegistrationInfo, new[] { i, (byte)ConfRegistrationInfoType.CONNECTION_STATE }, out connected)) != UsbCfgApiStatusType.API_STATUS_OK)
                {
                    return status;
                }
                registrations.Add(new RegistrationInfo { DeviceId = (ConfDeviceType)deviceId[0], IPUI = ipui, Connected = (ConfBoolType)connected[0] });
            }
            return status;
        }

        public UsbCfgApiStatusType HsConfiguration_ClearRegistrations()
        {
            return Request(SelectedDevice, CfgOp.ClearRegistrations, new byte[0], out _);
        }

        public UsbCfgApiStatusType HsConfiguration_FactoryReset()
        {
            return Request(SelectedDevice, CfgOp.FactoryReset, new byte[0], out _);
        }

        public UsbCfgApiStatusType HsConfiguration_RestartDevice()
        {
            return Request(SelectedDevice, CfgOp.Restart, new byte[0], out _);
        }

        public UsbCfgApiStatusType HsConfiguration_SetTimeDate()
        {
            var now = DateTime.Now;
            // Fields are plain binary in local time, not BCD: year 2000+n is sent as n, followed
            // by month, day, hour, minute and second.
            var args = new[] { now.Year - 2000, now.Month, now.Day, now.Hour, now.Minute, now.Second }.Select(v => (byte)v).ToArray();
            return Request(SelectedDevice, CfgOp.SetTimeDate, args, out _);
        }

        /// <summary>Keeps the tool's operating system and version, which HsConfiguration_SetToolInfo gives to the base.</summary>
        public UsbCfgApiStatusType HsConfiguration_SaveToolInfo()
        {
            ConfToolOsType os;
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32NT: os = ConfToolOsType.OS_WINDOWS; break;
                case PlatformID.MacOSX: os = ConfToolOsType.OS_MACOS; break;
                case PlatformID.Unix: os = ConfToolOsType.OS_LINUX; break;
                default: os = ConfToolOsType.OS_UNKNOWN; break;
            }
            // GetEntryAssembly is null when managed code is entered from unmanaged code, so the
            // API's own assembly version is used then.
            var version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
            toolInfo = new[] { (byte)os }.Concat(Encoding.ASCII.GetBytes(version)).ToArray();
            return UsbCfgApiStatusType.API_STATUS_OK;
        }

        public UsbCfgApiStatusType HsConfiguration_SetToolInfo()
        {
            if (toolInfo == null)
            {
                // Tool info is built on first use when HsConfiguration_SaveToolInfo was not
                // called, so the request always has arguments.
                HsConfiguration_SaveToolInfo();
            }
            return Request(SelectedDevice, CfgOp.SetToolInfo, toolInfo, out _);
        }

        public UsbCfgApiStatusType HsConfiguration_SendToolStartedInd()
        {
            return Request(SelectedDevice, CfgOp.ToolStarted, new byte[0], out _);
        }
    }
}
