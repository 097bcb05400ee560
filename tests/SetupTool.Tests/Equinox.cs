using DeviceDataProvider;
using SetupTool.CallControl;
using SetupTool.Softphones;
using SetupTool.Softphones.Galdevia;
using System.Diagnostics;

namespace SetupTool.Tests
{
    /// <summary>
    /// The Equinox softphone stand-in (stubs/Equinox) on this user's pipe, driven through its
    /// input, and the softphones built over the simulated base as Program builds them.
    /// </summary>
    public sealed class Equinox : IDisposable
    {
        /// <summary>The sample base's audio endpoint name (its "audio" line).</summary>
        public const string AudioDevice = "Headset (ALVOVIK 7451)";

        public readonly IDeviceDataProvider Provider;
        public readonly DeviceStatesList States;
        public readonly SoftphonesList Softphones;
        public readonly GaldeviaEquinox Softphone;
        private readonly Process process;
        private readonly List<string> output = new List<string>();

        /// <summary>
        /// Equinox is disabled by default; it is enabled as from the application settings. Unwired,
        /// only the stand-in runs, for a program that makes its own softphones.
        /// </summary>
        public Equinox(bool enable = true, bool wired = true)
        {
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "equinox.py");
            process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --user \"{Environment.UserName}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.BeginOutputReadLine();
            Bases.WaitUntil(() => Lines.Any(l => l.StartsWith("listening")));
            Send("device " + AudioDevice);
            if (!wired) return;

            Provider = SharedProvider.Fresh();
            States = new DeviceStatesList(Provider);
            Softphones = new SoftphonesList(Provider, States);
            Softphone = new GaldeviaEquinox(Provider);
            Softphones.Register(Softphone);
            if (enable) Softphones.Enable(Softphone.DisplayName);
        }

        public string[] Lines { get { lock (output) return output.ToArray(); } }

        public void Send(string command) => process.StandardInput.WriteLine(command);

        /// <summary>Waits for the stand-in to print the line, after the given number of lines.</summary>
        public bool Saw(string line, int after = 0) => Bases.WaitUntil(() => Lines.Skip(after).Contains(line), 10000);

        /// <summary>The calls on the base's state, in their order, as id:ringing/active/held.</summary>
        public string Calls() => Calls(States.Get(SharedProvider.Id));

        public static string Calls(DeviceMultiCallState state) => string.Join(",", state.ActiveCalls.ToArray()
            .Select(c => c.UID.Replace("GaldeviaEquinox_", "") + ":" + (c.Ringing ? "ringing" : c.Held ? "held" : "active")));

        /// <summary>The call-control commands the base received since the given count (waiting for at least some).</summary>
        public static string[] Commands(int after, int atLeast)
        {
            Bases.WaitUntil(() => Commands(after).Length >= atLeast);
            return Commands(after);
        }

        public static string[] Commands(int after = 0) => Bases.Received().Where(l => l.StartsWith("cc ") && !l.StartsWith("cc PING"))
            .Skip(after).Select(l => l.Split(' ')[1]).ToArray();

        public void Stop()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }

        public void Dispose()
        {
            Softphones?.Disable(Softphone.DisplayName);
            Stop();
        }
    }
}
