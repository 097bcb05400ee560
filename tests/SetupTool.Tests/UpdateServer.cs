/*
 * Runs update_server.py with python3 from the test output folder, on a new temporary root and a
 * port the script picks. It reads the server's base URL from the first line the script prints.
 * Serve drops files under the root, and Dispose kills the process if it is still running and waits
 * for it to end.
 */
using System.Diagnostics;

namespace SetupTool.Tests
{
    /// <summary>The update-server stand-in (stubs/UpdateServer) on loopback, serving a fresh folder.</summary>
    public sealed class UpdateServer : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "update-server-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        private readonly Process server;

        public UpdateServer()
        {
            Directory.CreateDirectory(Root);
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update_server.py");
            // With port 0 the script picks the port, so the URL it prints is the only way to learn
            // it.
            server = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --root \"{Root}\" --port 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Stderr is read and thrown away so that a full pipe cannot stall the script.
            server.ErrorDataReceived += (s, e) => { };
            server.BeginErrorReadLine();
            // Blocks until the first output line; Serve appends "files/" directly, so this URL
            // must end in a slash.
            Url = server.StandardOutput.ReadLine();
        }

        /// <summary>Puts a file on the server and returns its link.</summary>
        public string Serve(string path, string content = "file")
        {
            var file = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            return Url + "files/" + path;
        }

        public void Dispose()
        {
            if (!server.HasExited) server.Kill();
            server.WaitForExit();
        }
    }
}
