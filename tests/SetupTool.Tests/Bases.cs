using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("SetupTool.Tests.ProgramTestsFirst", "SetupTool.Tests")]

namespace SetupTool.Tests
{
    /// <summary>
    /// ProgramTests runs the program in this process, and the program's statics (its UI-thread
    /// form among them) must be made on that run's thread: so it runs before any other test can
    /// touch them.
    /// </summary>
    public class ProgramTestsFirst : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName.Contains(nameof(ProgramTests)) ? 0 : 1);
    }

    /// <summary>Plugs, drives and reads simulated headset bases in a fresh folder per test.</summary>
    public static class Bases
    {
        public const string Serial = "0123456789AB7451";
        private static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Serial + ".base");

        public static string Folder => Environment.GetEnvironmentVariable("HSBASE_DIR");

        public static void NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "hsbase-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("HSBASE_DIR", folder);
        }

        /// <summary>Plugs a base made from the sample base, with the given key=value lines changed (key= removes).</summary>
        public static void Plug(string serial = Serial, params string[] changes)
        {
            var state = File.ReadAllLines(Sample).ToDictionary(l => l.Split('=')[0], l => l.Substring(l.IndexOf('=') + 1));
            foreach (var change in changes)
            {
                var value = change.Substring(change.IndexOf('=') + 1);
                if (value.Length == 0) state.Remove(change.Split('=')[0]);
                else state[change.Split('=')[0]] = value;
            }
            // Written aside and swapped in, as the base saves itself (stubs/HsHid/SimulatedBase.cs).
            var path = Path.Combine(Folder, serial + ".base");
            File.WriteAllLines(path + ".new", state.Select(kv => kv.Key + "=" + kv.Value));
            if (File.Exists(path)) File.Replace(path + ".new", path, null);
            else File.Move(path + ".new", path);
        }

        public static void Unplug(string serial = Serial) => File.Delete(Path.Combine(Folder, serial + ".base"));

        public static string State(string key, string serial = Serial, string folder = null) =>
            File.ReadAllLines(Path.Combine(folder ?? Folder, serial + ".base")).Where(l => l.StartsWith(key + "=")).Select(l => l.Substring(key.Length + 1)).FirstOrDefault();

        /// <summary>Presses headset buttons; the base plays them while a monitor runs.</summary>
        public static void Press(string line, string serial = Serial, string folder = null)
        {
            var file = Path.Combine(folder ?? Folder, serial + ".press");
            File.WriteAllText(file + ".new", line + "\n");
            File.Move(file + ".new", file);
        }

        /// <summary>The mails the base received, one line each.</summary>
        public static string[] Received(string serial = Serial)
        {
            var file = Path.Combine(Folder, serial + ".log");
            if (!File.Exists(file)) return new string[0];
            // Shared for writing: under Mono the base's next append fails beside a plain read.
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Writes a firmware file of the stand-in's .fwu layout (stubs/native/FirmwareUpdate.c):
        /// device id 0x0D9A0113, model 7451, built 2025-11-30 14:05.
        /// </summary>
        public static string FirmwareFile(string folder, string name)
        {
            var header = new byte[77];
            System.Text.Encoding.ASCII.GetBytes("FWU1").CopyTo(header, 0);
            BitConverter.GetBytes(0x0D9A0113u).CopyTo(header, 4);
            System.Text.Encoding.ASCII.GetBytes("7451").CopyTo(header, 8);
            System.Text.Encoding.ASCII.GetBytes("A").CopyTo(header, 40);
            new byte[] { 0x25, 0x11, 0x30, 0x14, 0x05 }.CopyTo(header, 72);
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, header.Concat(new byte[512]).ToArray());
            return path;
        }

        public static bool WaitUntil(Func<bool> condition, int milliseconds = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
