/*
 * Runs SetupTool.exe under mono with HOME, USER, XDG_DATA_HOME and HSBASE_DIR all pointing into
 * one fresh temp folder, which the constructor seeds with a copy of the sample base. Each test's
 * instances therefore see only their own config, logs and plugged base. Dispose kills every
 * process whose environment carries that HOME, including ones the app spawned itself, then waits
 * for those started here.
 */
using System.Diagnostics;

namespace SetupTool.Tests
{
    /// <summary>
    /// Starts SetupTool.exe under Mono as its users start it, with its own home folder (user
    /// config and logs) and a simulated base folder, and ends every instance it started.
    /// </summary>
    public sealed class AppProcess : IDisposable
    {
        public readonly string Home = Path.Combine(Path.GetTempPath(), "setuptool-home-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> started = new List<Process>();

        public AppProcess()
        {
            Directory.CreateDirectory(Path.Combine(Home, "hsbase"));
            // Copied before any Start, so the app finds one plugged base on its first run.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Bases.Serial + ".base"), Path.Combine(Home, "hsbase", Bases.Serial + ".base"));
        }

        public string LogFolder => Path.Combine(Home, "share", "SetupTool", "Logs");
        public string Log(string name = "SetupTool.log") => ReadShared(Path.Combine(LogFolder, name));

        public Process Start(params string[] args)
        {
            var info = new ProcessStartInfo("mono", "SetupTool.exe " + string.Join(" ", args))
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["HOME"] = Home;
            // The user name keys the single-instance pipe: instances started here meet each
            // other and no other.
            info.EnvironmentVariables["USER"] = Path.GetFileName(Home);
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, "share");
            info.EnvironmentVariables["HSBASE_DIR"] = Path.Combine(Home, "hsbase");
            info.EnvironmentVariables["temp"] = Path.GetTempPath();
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = Process.Start(info);
            // Both streams are read and dropped so that a full pipe buffer never blocks the child;
            // tests read the log files instead.
            DataReceivedEventHandler discard = (s, e) => { };
            process.OutputDataReceived += discard;
            process.ErrorDataReceived += discard;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            started.Add(process);
            return process;
        }

        private static string ReadShared(string path)
        {
            // A missing log reads as empty, so tests can poll before the app has written anything.
            if (!File.Exists(path)) return "";
            // Read and Delete sharing lets the running app keep appending to or removing the log
            // while it is read.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>Ends the instances started here and those they started (a restart).</summary>
        public void Dispose()
        {
            foreach (var pid in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(p => p.All(char.IsDigit)))
            {
                try
                {
                    // environ entries end in NUL, so the trailing "\0" keeps a longer path that
                    // starts with Home from matching; processes that exited or can't be read throw
                    // and are skipped.
                    if (File.ReadAllText($"/proc/{pid}/environ").Contains("HOME=" + Home + "\0"))
                        Process.GetProcessById(int.Parse(pid)).Kill();
                }
                catch (Exception) { }
            }
            started.ForEach(p => p.WaitForExit(5000));
        }
    }
}
