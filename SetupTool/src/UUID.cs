/*
 * Builds an eight-hex-digit identifier from this machine's registry MachineGuid and a hash of
 * machine, domain and user names, so it differs per user on the same machine.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SetupTool
{
    public class UUID
    {
        private readonly string _id;
        private static UUID _current;

        public static UUID Current
        {
            get
            {
                // Current is created on first use and the same instance is returned after that.
                return _current ?? (_current = new UUID());
            }
        }

        public UUID()
        {
            uint machineSum = 0, userSum = 0;

            // Reads each GUID as four 32-bit words, at byte offsets 0, 4, 8 and 12, and adds them
            // up; the filter drops zero words, which would not change the sum.
            MachineGuid.ToByteArray()
                .Select((v, i) => i % 4 == 0 ? BitConverter.ToUInt32(MachineGuid.ToByteArray(), i) : default(uint))
                .Where(i => i != 0).ToList().ForEach(i => machineSum += i);
            CurrentUser.ToByteArray()
                .Select((v, i) => i % 4 == 0 ? BitConverter.ToUInt32(CurrentUser.ToByteArray(), i) : default(uint))
                .Where(i => i != 0).ToList().ForEach(i => userSum += i);

            // The two sums are combined with XOR and formatted as exactly eight uppercase hex
            // digits.
            _id = (machineSum ^ userSum).ToString("X8");
        }

        /// <summary>
        /// If the registry key or value is missing, or the text does not parse, this is Guid.Empty,
        /// and the machine sum is 0.
        /// </summary>
        public static Guid MachineGuid =>
            Guid.TryParse((string) Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography",
                "MachineGuid", Guid.Empty.ToString()), out var m)
                ? m
                : default;

        /// <summary>
        /// The 16-byte MD5 digest of the UTF-16 text "machine | domain | user" is used directly as
        /// the GUID's bytes.
        /// </summary>
        public static Guid CurrentUser =>
            new Guid(MD5.Create().ComputeHash(Encoding.Unicode.GetBytes(
                $"{Environment.MachineName} | {Environment.UserDomainName} | {Environment.UserName}")));

        public override string ToString() => _id;
    }
}
