/*
 * Builds a device identity whose Key is used for equality and hashing, while SerialNumber keeps
 * the full string it was made from. FromSerialNumber picks Key by length: a 16-character serial
 * keeps its first 10 characters, a serial longer than 4 drops its last 4, and a shorter one is
 * kept whole. FromIPUI and FromKey set both fields to one value. Equality and hashing ignore case,
 * and the JSON converter writes both fields and rebuilds the ID through these factories.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace DeviceDataProvider
{
    /// <summary>
    /// Serialized as an object with serialNumber and key, and read back from serialNumber, so the
    /// key is re-derived on load; an ID whose serial number is its key (from an IPUI or a key) is
    /// read back by its key.
    /// </summary>
    [JsonConverter(typeof(IPUIJsonConverter))]
    public class DeviceID
    {
        private static readonly string UndefinedIPUI = "0000000000"; // must be refactored when changing to other ID-numbers
        private static readonly int IPUILength = UndefinedIPUI.Length; // 10 characters
        /// <summary>
        /// 16 characters in all; only this exact length is cut down to the IPUI part.
        /// </summary>
        private static readonly int SerialNumber72xxLength = IPUILength + 2 + 4; // 10 IPUI + 2 check sum + 4 suffix
        private static readonly int SerialSuffixLength = 4;
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        [JsonIgnore]
        public bool HasValue { get { return Key != UndefinedIPUI; } }
        public string Key { get; private set; } = UndefinedIPUI; // ipui or serial number
        public string SerialNumber { get; private set; } = string.Empty; // serial number or ipui or ""

        public static DeviceID FromSerialNumber(string serialNumber)
        {
            // Null or empty gives an ID with no value and an empty SerialNumber.
            if (string.IsNullOrEmpty(serialNumber))
            {
                logger.Warn($"Empty serial number length {serialNumber?.Length} for Serial number '{serialNumber}'");
                return new DeviceID();
            }

            // Example: the 16-character serial "ABCDEF0123XX9999" gives Key "ABCDEF0123" and keeps
            // the whole string as SerialNumber.
            if (serialNumber.Length == SerialNumber72xxLength)
            {
                return ParseAsIPUI(serialNumber);
            }

            // Example: "SN12345678" (10 characters) gives Key "SN123456" by dropping the
            // 4-character suffix; 16-character serials never reach this test.
            if (serialNumber.Length > SerialSuffixLength)
            {
                return ParseAsSerialNumber(serialNumber);
            }
            else
            {
                // A serial of 1 to 4 characters has no static part to cut out, so it becomes both
                // Key and SerialNumber.
                logger.Warn($"Invalid serial number length {serialNumber.Length} for Serial number '{serialNumber}'");
                return new DeviceID() { Key = serialNumber, SerialNumber = serialNumber };
            }
        }

        private static DeviceID ParseAsIPUI(string serialNumber)
        {
            return ExtractStaticIDFromSerialNumber(serialNumber, IPUILength);
        }

        private static DeviceID ParseAsSerialNumber(string serialNumber)
        {
            return ExtractStaticIDFromSerialNumber(serialNumber, serialNumber.Length - SerialSuffixLength);
        }
        private static DeviceID ExtractStaticIDFromSerialNumber(string serialNumber, int staticPartLength)
        {
            string staticPart = serialNumber.Substring(0, staticPartLength);
            return new DeviceID() { Key = staticPart, SerialNumber = serialNumber };
        }

        public static DeviceID FromIPUI(byte[] IPUI)
        {
            // Each byte becomes two uppercase hex digits, so a 5-byte array such as {0x01, 0xAB,
            // 0x00, 0x10, 0xFF} gives "01AB0010FF"; null or any other length gives the undefined
            // value.
            var ipui = IPUI != null && IPUI.Length == IPUILength / 2 ? string.Concat(IPUI.Select(b => b.ToString("X2"))) : UndefinedIPUI;
            return new DeviceID() { Key = ipui, SerialNumber = ipui };
        }

        public static DeviceID FromKey(string key)
        {
            // Unlike FromSerialNumber, an empty input is an error here rather than an ID with no
            // value.
            if (string.IsNullOrEmpty(key))
            {
                logger.Error("Empty key for DeviceID");
                throw new ArgumentException("Key cannot be null or empty", nameof(key));
            }
            return new DeviceID() { Key = key, SerialNumber = key };
        }

        public static bool operator ==(DeviceID a, DeviceID b)
        {
            // Also returns true when both sides are null.
            if (ReferenceEquals(a, b))
                return true;

            if (a is null || b is null)
                return false;

            return a.Equals(b);
        }

        public static bool operator !=(DeviceID a, DeviceID b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return Key;
        }

        // override object.GetHashCode
        public override int GetHashCode()
        {
            // Case-insensitive, as Equals is.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Key);
        }
        public override bool Equals(object? obj)
        {
            // Only Key is compared, ignoring case, so "SN12345678" and "sn12349999" are equal:
            // both give Key "SN123456" (or "sn123456").
            return obj is DeviceID other && Key.Equals(other.Key, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class IPUIJsonConverter : JsonConverter<DeviceID>
    {
        /// <summary>
        /// Both fields are written so that ReadJson can tell which factory to rebuild the ID with.
        /// </summary>
        public override void WriteJson(JsonWriter writer, DeviceID value, JsonSerializer serializer)
        {
            JObject json = new JObject
            {
                { "serialNumber", value.SerialNumber },
                { "key", value.Key}
            };
            json.WriteTo(writer);
        }

        public override DeviceID ReadJson(JsonReader reader, Type objectType, DeviceID existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            JObject json = JObject.Load(reader);
            string? serialNumber = json["serialNumber"]?.ToString();
            string? key = json["key"]?.ToString();
            // Key equals serialNumber only for IDs from FromIPUI, FromKey or a serial of 4
            // characters or fewer, so those are rebuilt by key; the comparison is case-sensitive.
            if (!string.IsNullOrEmpty(key) && key == serialNumber)
                return DeviceID.FromKey(key!);
            // Otherwise Key is derived again from serialNumber; a missing serialNumber arrives as
            // null and gives an ID with no value.
            return DeviceID.FromSerialNumber(serialNumber!);
        }
    }
}
