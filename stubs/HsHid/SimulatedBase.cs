// Stand-in for a USB headset base (a device): one file per plugged base in the folder named by
// HSBASE_DIR (default: <temp>/hsbase). "<serial>.base" holds the base's state as key=value lines
// and is rewritten as the base changes; deleting it unplugs the base. Lines written to
// "<serial>.press" are played as headset button presses ("cc HOOK_OFF_REQ 5", "us MUTE_ON_REQ"),
// trace text ("log text") or configuration events ("event 34"). Every mail the base receives is
// recorded in "<serial>.log". Call-control, status and trace mails are answered through libHsBase
// (stubs/native/mails.h holds their layout); configuration mails follow HsCommunication.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace HsHid
{
    public class SimulatedBase
    {
        private const ushort CfgRequest = 0x5301, CfgConfirm = 0x5302, CfgEvent = 0x5303;
        private enum Op : byte
        {
            DeviceInfo, RegistrationInfo, GetConfig, SetConfig, ClearRegistrations, FactoryReset, Restart,
            SetTimeDate, SetToolInfo, ToolStarted, SetEhsConfig, SetEhsAudioConfig, GetVpLanguage, SetVpLanguage
        }
        private const byte StatusOk = 0, CommandFailed = 6, ParameterInvalid = 9, SetIdInvalid = 10;
        private static readonly string[] InfoKeys =
        {
            "phone", "ehs", "ehs", "fw", "branch", "build", "type", "fwPP", "branchPP", "buildPP", "typePP",
            "languages", "languages", "srCombo", "sr", "speakerphone", "mmi", "sys", "charging", "battery"
        };
        private static readonly Dictionary<string, SimulatedBase> bases = new Dictionary<string, SimulatedBase>();
        private readonly List<HsHidDevice> openDevices = new List<HsHidDevice>();
        private DateTime restartedUntil = DateTime.MinValue;

        public string SerialNumber { get; }
        public string Path => PathOf(SerialNumber);
        public int VendorId => Convert.ToInt32(Get("vid") ?? "0D9A", 16);
        public int ProductId => Convert.ToInt32(Get("pid") ?? "01CC", 16);
        public Guid ContainerId => new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(SerialNumber)));
        /// <summary>The friendly name of its audio endpoints (CoreAudio.cs).</summary>
        internal string AudioName => Get("audio");

        private SimulatedBase(string serial) { SerialNumber = serial; }

        public static string Folder =>
            Environment.GetEnvironmentVariable("HSBASE_DIR") ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "hsbase");

        public static string PathOf(string serial) => System.IO.Path.Combine(Folder, serial + ".base");

        /// <summary>The bases plugged in now (a restarting base is away for a while).</summary>
        public static List<SimulatedBase> Present()
        {
            if (!Directory.Exists(Folder)) return new List<SimulatedBase>();
            lock (bases)
            {
                return Directory.GetFiles(Folder, "*.base")
                    .Select(f => System.IO.Path.GetFileNameWithoutExtension(f))
                    .Select(s => bases.TryGetValue(s, out var b) ? b : bases[s] = new SimulatedBase(s))
                    .Where(b => DateTime.UtcNow >= b.restartedUntil)
                    .OrderBy(b => b.SerialNumber)
                    .ToList();
            }
        }

        public static SimulatedBase Find(string serial) => Present().FirstOrDefault(b => b.SerialNumber == serial);

        internal UsbHid.HidDevice CreateDevice(Type type)
        {
            var device = (UsbHid.HidDevice)Activator.CreateInstance(type);
            device.serialNumber = SerialNumber;
            device.devicePath = Path;
            device.ContainerId = ContainerId;
            if (device is HsHidDevice hs) hs.DevType = Get("devtype") ?? "";
            return device;
        }

        internal bool Open(HsHidDevice device)
        {
            lock (openDevices) if (!openDevices.Contains(device)) openDevices.Add(device);
            return true;
        }

        internal void Close(HsHidDevice device)
        {
            lock (openDevices) openDevices.Remove(device);
        }

        private void Send(byte[] mail)
        {
            List<HsHidDevice> receivers;
            lock (openDevices) receivers = openDevices.ToList();
            // Each mail on its own thread, as a device's reports come in: a receiver that blocks
            // (many wait for a reply) holds up no other mail.
            new Thread(() => receivers.ForEach(d => d.Deliver(mail))) { IsBackground = true }.Start();
        }

        private void Record(string line)
        {
            lock (this) File.AppendAllText(System.IO.Path.Combine(Folder, SerialNumber + ".log"), line + Environment.NewLine);
        }

        #region State file

        private Dictionary<string, string> Load()
        {
            try
            {
                return File.ReadAllLines(Path).Where(l => l.Contains('='))
                    .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
            }
            catch (IOException)
            {
                return new Dictionary<string, string>();
            }
        }

        private void Save(Dictionary<string, string> state)
        {
            // Written aside and swapped in, so a reader beside it (a test plugging the base too)
            // neither sees a part nor makes it fail: Mono empties a file it fails to open.
            string written = Path + "." + Guid.NewGuid().ToString("N");
            File.WriteAllLines(written, state.Select(kv => kv.Key + "=" + kv.Value));
            try { File.Replace(written, Path, null); }
            catch (FileNotFoundException) { File.Delete(written); }
        }

        internal string Get(string key) => Load().TryGetValue(key, out var v) ? v : null;

        internal void Set(string key, string value)
        {
            lock (this)
            {
                var state = Load();
                state[key] = value;
                Save(state);
            }
        }

        #endregion

        /// <summary>Takes one mail from the PC; false when the base is away.</summary>
        internal bool Receive(byte[] data)
        {
            if (DateTime.UtcNow < restartedUntil || !File.Exists(Path)) return false;
            var reply = new byte[256];
            var text = new StringBuilder(256);
            if (StubBase_AnswerMail(data, data.Length, reply, out int replyLength, text, text.Capacity) != 0)
            {
                Record(text.ToString());
                if (replyLength > 0) Send(reply.Take(replyLength).ToArray());
                return true;
            }
            if (data.Length >= 4 && BitConverter.ToUInt16(data, 0) == CfgRequest)
            {
                lock (this)
                {
                    var state = Load();
                    byte status = Configure(state, (Op)data[2], data.Skip(4).ToArray(), out byte[] answer);
                    Save(state);
                    // The confirm gives back the request's operation and tag.
                    Send(new byte[] { CfgConfirm & 0xFF, CfgConfirm >> 8, data[2], data[3], status }.Concat(answer).ToArray());
                }
                if ((Op)data[2] == Op.Restart) restartedUntil = DateTime.UtcNow.AddSeconds(1.5);
                return true;
            }
            Record("unknown " + BitConverter.ToString(data));
            return true;
        }

        private byte Configure(Dictionary<string, string> state, Op op, byte[] args, out byte[] answer)
        {
            answer = new byte[0];
            Record("config " + op + " " + BitConverter.ToString(args));
            switch (op)
            {
                case Op.DeviceInfo:
                    return DeviceInfo(state, args[0], out answer);
                case Op.RegistrationInfo:
                    var registrations = Registrations(state);
                    if (args[1] == 0) { answer = new[] { (byte)registrations.Count }; return StatusOk; }
                    if (args[0] >= registrations.Count) return ParameterInvalid;
                    var fields = registrations[args[0]].Split(':');
                    answer = args[1] == 1 ? new[] { byte.Parse(fields[0]) }
                        : args[1] == 2 ? Hex(fields[1])
                        : args[1] == 3 ? new[] { byte.Parse(fields[2]) } : null;
                    return answer == null ? ParameterInvalid : StatusOk;
                case Op.GetConfig:
                    answer = state.Keys.Where(k => k.StartsWith("setting.")).SelectMany(k =>
                    {
                        var v = state[k].Split('/');
                        return new[] { byte.Parse(k.Substring(8)), byte.Parse(v[0]), byte.Parse(v[1]) };
                    }).ToArray();
                    return StatusOk;
                case Op.SetConfig:
                    for (int i = 0; i + 1 < args.Length; i += 2)
                    {
                        string key = "setting." + args[i];
                        if (!state.TryGetValue(key, out var old)) return SetIdInvalid;
                        var max = byte.Parse(old.Split('/')[1]);
                        if (args[i + 1] >= max) return ParameterInvalid;
                        if (!state.ContainsKey("default." + args[i])) state["default." + args[i]] = old.Split('/')[0];
                        state[key] = args[i + 1] + "/" + max;
                    }
                    return StatusOk;
                case Op.ClearRegistrations:
                    state["registrations"] = "";
                    SendEvent(34);
                    return StatusOk;
                case Op.FactoryReset:
                    foreach (var key in state.Keys.Where(k => k.StartsWith("default.")).ToList())
                    {
                        string setting = "setting." + key.Substring(8);
                        state[setting] = state[key] + "/" + state[setting].Split('/')[1];
                        state.Remove(key);
                    }
                    state["registrations"] = "";
                    state["phone"] = "";
                    return StatusOk;
                case Op.Restart:
                    return StatusOk;
                case Op.SetTimeDate:
                    state["timedate"] = BitConverter.ToString(args);
                    return StatusOk;
                case Op.SetToolInfo:
                    state["toolinfo"] = args[0] + " " + Encoding.ASCII.GetString(args, 1, args.Length - 1);
                    return StatusOk;
                case Op.ToolStarted:
                    return StatusOk;
                case Op.SetEhsConfig:
                    if (state.TryGetValue("ehs", out var ehs) && ehs == "0") return CommandFailed;
                    state["ehsprotocol"] = args[0].ToString();
                    state["phone"] = Encoding.ASCII.GetString(args, 1, args.Length - 1);
                    return StatusOk;
                case Op.SetEhsAudioConfig:
                    return state.TryGetValue("ehsprotocol", out var protocol) && protocol == args[0].ToString() ? StatusOk : CommandFailed;
                case Op.GetVpLanguage:
                    if (!state.TryGetValue("vplanguage", out var index)) return CommandFailed;
                    answer = new[] { byte.Parse(index) };
                    return StatusOk;
                case Op.SetVpLanguage:
                    if (args[0] >= Languages(state).Length) return ParameterInvalid;
                    state["vplanguage"] = args[0].ToString();
                    return StatusOk;
            }
            return CommandFailed;
        }

        private byte DeviceInfo(Dictionary<string, string> state, byte item, out byte[] answer)
        {
            answer = new byte[0];
            if (item >= InfoKeys.Length || !state.TryGetValue(InfoKeys[item], out var value)) return ParameterInvalid;
            switch (InfoKeys[item])
            {
                case "phone": case "fw": case "fwPP": case "branch": case "branchPP":
                    answer = Encoding.ASCII.GetBytes(value); break;
                case "build": case "buildPP":
                    answer = Hex(value); break;
                case "languages":
                    var lcids = Languages(state);
                    answer = item == 11 ? new[] { (byte)lcids.Length } : lcids.SelectMany(l => BitConverter.GetBytes((ushort)l)).ToArray();
                    break;
                default:
                    answer = new[] { byte.Parse(value) }; break;
            }
            return StatusOk;
        }

        private static List<string> Registrations(Dictionary<string, string> state) =>
            (state.TryGetValue("registrations", out var r) ? r : "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        private static int[] Languages(Dictionary<string, string> state) =>
            (state.TryGetValue("languages", out var l) ? l : "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();

        private static byte[] Hex(string text) =>
            Enumerable.Range(0, text.Length / 2).Select(i => byte.Parse(text.Substring(2 * i, 2), NumberStyles.HexNumber)).ToArray();

        private void SendEvent(byte status) => Send(new byte[] { CfgEvent & 0xFF, CfgEvent >> 8, status });

        /// <summary>Plays and removes the presses written for this base.</summary>
        internal void PlayPresses()
        {
            string file = System.IO.Path.Combine(Folder, SerialNumber + ".press");
            string taken = file + "." + Guid.NewGuid().ToString("N");
            try { File.Move(file, taken); } catch (IOException) { return; }
            foreach (var line in File.ReadAllLines(taken).Where(l => l.Trim().Length > 0))
            {
                var words = line.Trim().Split(new[] { ' ' }, 3);
                if (words[0] == "event")
                {
                    SendEvent(byte.Parse(words[1]));
                    continue;
                }
                var mail = new byte[1024];
                string name = words[0] == "log" ? line.Trim().Substring(4) : words.ElementAtOrDefault(1) ?? "";
                uint callId = words[0] != "log" && words.Length > 2 ? uint.Parse(words[2]) : 0;
                if (StubBase_BuildRequest(words[0], name, callId, mail, out int length) != 0)
                    Send(mail.Take(length).ToArray());
            }
            File.Delete(taken);
        }

        [DllImport("HsBase", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StubBase_AnswerMail(byte[] data, int size, byte[] reply, out int replyLength, StringBuilder text, int textLength);

        [DllImport("HsBase", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StubBase_BuildRequest(string api, string name, uint callId, byte[] mail, out int mailLength);
    }
}
