/*
 * Reports the model and firmware version of each device, and of its qualifying registrations, to
 * the update server: once in the constructor, then every 9 minutes. Each timer pass stops the
 * timer, posts one request per device or registration, and restarts the timer when done. Passes
 * therefore never overlap, and the 9 minutes count from the end of the previous pass. Passes do
 * nothing while UpdateChecker.UpdateServerUrl is empty. Requests carry app, OS and UDID headers,
 * and every failure is logged rather than thrown.
 */
using System.Diagnostics;
using System.Reflection;
using System.Timers;
using DeviceDataProvider;
using NLog;
using SetupTool.Helpers;

namespace SetupTool.Updates
{
    public class DevicesTracker
    {
        private System.Timers.Timer timer;
        private volatile bool stopped;
        private IDeviceDataProvider deviceDataProvider;
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public DevicesTracker(IDeviceDataProvider deviceDataProvider)
        {
            this.deviceDataProvider = deviceDataProvider;
            timer = new System.Timers.Timer();
            timer.Elapsed += Timer_Elapsed;
            timer.Interval = TimeSpan.FromMinutes(9).TotalMilliseconds;
            // The first pass runs synchronously on the constructor's caller, which blocks until
            // every request has finished; its finally then starts the timer.
            Timer_Elapsed(timer, null);
        }

        public void Stop()
        {
            stopped = true;
            timer.Stop();
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                timer.Stop();
                // With no server URL the pass does nothing, yet the timer still restarts, so the
                // setting is checked again 9 minutes later.
                if (!string.IsNullOrEmpty(UpdateChecker.UpdateServerUrl))
                {
                    List<Device> devices = deviceDataProvider.GetDevices();
                    foreach (var d in devices)
                    {
                        TrackDevice(deviceDataProvider, d);
                    }
                }
            }
            finally
            {
                // A pass that was still running when Stop() was called does not start it again.
                if (!stopped)
                    timer.Start();
            }
        }

        public static void TrackDevice(IDeviceDataProvider deviceDataProvider, Device device)
        {
            // The device itself is reported with its own DeviceId as both parent and tracked ID.
            TrackDevice(device.modelNameFP, device.DeviceId, device.firmwareVersionFP, device.DeviceId);

            if (!string.IsNullOrEmpty(device.modelNamePP))
            {
                // Only registrations for which ConnectedAndHasIPUI() returns true are reported,
                // each under the PP model and firmware with its IPUI as the tracked ID.
                var registrations = deviceDataProvider.GetRegistrations(device.DeviceId).FindAll(r => r.ConnectedAndHasIPUI());
                foreach (var r in registrations)
                    TrackDevice(device.modelNamePP, device.DeviceId, device.firmwareVersionPP, r.IPUI);
            }
        }

        public static void TrackDevice(string modelName, DeviceID parentDeviceId, string firmwareVersion, DeviceID trackedDeviceId)
        {
            // Trailing slashes are trimmed from the server URL so the path joins with one slash;
            // the other parts are inserted as they are, without escaping.
            string url = $"{UpdateChecker.UpdateServerUrl.TrimEnd('/')}/api/devices/{modelName}/{parentDeviceId}/{firmwareVersion}/IPUI/{trackedDeviceId}";
            logger.Debug("(Started) HTTP request to track the device status: {0}", url);
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, url);
                AppendTrackingHeaders(request);
                // Blocks until the request completes, so a pass sends its requests one after
                // another; a non-success status arrives as HttpRequestException and goes to the
                // catch below.
                var result = SetupToolHttpClient.DownloadStringAsync(request).GetAwaiter().GetResult();
                logger.Debug("(Finished) HTTP request to track the device status: {0}, time: {1} ms, result: {2}",
                    url, stopwatch.ElapsedMilliseconds, result.Prettify());
            }
            catch (Exception ex)
            {
                UpdateChecker.LogWebException(url, stopwatch, ex);
            }
            finally
            {
                stopwatch.Stop();
            }
        }

        public static void AppendTrackingHeaders(HttpRequestMessage request)
        {
            // Any failure, such as a missing title attribute or entry assembly, is logged and the
            // request is sent anyway; since all values are read before the first Add, such a
            // failure adds no headers.
            try
            {
                // Retrieve application name from assembly attribute
                string appName = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title;
                // Retrieve application version from entry assembly
                string appVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
                string osName = "Windows";
                // Retrieve operating system version
                string osVersion = GetWindowsVersion();
                string udid = UUID.Current.ToString();

                // Append them as headers to the given HttpRequestMessage.
                request.Headers.Add("appName", appName);
                request.Headers.Add("appVersion", appVersion);
                request.Headers.Add("osName", osName);
                request.Headers.Add("osVersion", osVersion);
                request.Headers.Add("UDID", udid);

                Console.WriteLine($"Tracking headers added: appName={appName}, appVersion={appVersion}, osName={osName}, osVersion={osVersion}, UDID={udid}");
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to set http headers for device tracking API");
            }
        }

        /// <summary>
        /// Retrieves the current Windows version string.
        /// </summary>
        private static string GetWindowsVersion()
        {
            try
            {
                // Environment.OSVersion may return 6.2.9200.0 on Windows 11, which is expected.
                // Actually Windows 11 has version: 10.0.22621.2715
                // So we need to use a more reliable method to retrieve the version
                // https://learn.microsoft.com/en-us/windows/win32/sysinfo/operating-system-version
                string osDll = Environment.ExpandEnvironmentVariables(@"%systemroot%\System32\shell32.dll");
                return FileVersionInfo.GetVersionInfo(osDll).ProductVersion;
            }
            catch
            {
                // Any failure reading shell32.dll falls back to Environment.OSVersion.
                return Environment.OSVersion.VersionString;
            }
        }
    }

}
