/*
 * Asks an HTTP update server whether newer application builds, device firmware or device
 * configurations exist, and turns each reply into a typed response carrying a VersionState. Each
 * public check first returns Unknown without any request when UpdateServerUrl is null or empty.
 * Otherwise it builds a path-style URL from its arguments; the firmware and config checks first
 * refresh UpdateServerVersion through CheckServerVersion. All requests then go through
 * CheckVersion<T>, which does a blocking GET, parses a successful body, maps 304 (and, if asked,
 * 404) to UpToDate, and logs and rethrows every other failure.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using SetupTool.Helpers;
using SetupTool.Models;
using SetupTool.Properties;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace SetupTool.Updates
{
    public static class UpdateChecker
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Overwritten by CheckServerVersion on every firmware or configuration check, so it holds
        /// the version from the most recent server reply.
        /// </summary>
        public static System.Version UpdateServerVersion { get; set; }


        /// <summary>
        /// Read once when the class is first used; a null or empty value turns every check into an
        /// immediate Unknown result with no network call.
        /// </summary>
        public static string UpdateServerUrl { get; set; } = Settings.Default.UpdateServerUrl?.Trim();

        /// <summary>
        /// isFP picks the "usb" path segment, otherwise "ota", giving a path such as
        /// firmware/{model}/usb/{parent id}/{version}/IPUI/{checked id}.
        /// </summary>
        public static FirmwareUpdateResponse CheckFirmwareVersion(bool isFP, string modelName, DeviceDataProvider.DeviceID parentDeviceId, string currentVersion, DeviceDataProvider.DeviceID checkedDeviceId)
        {
            if (String.IsNullOrEmpty(UpdateServerUrl))
            {
                return new FirmwareUpdateResponse() { State = VersionState.Unknown };
            }
            // Runs before the firmware request, so an unreachable server or a 404 on the server
            // root throws out of this method before the firmware URL is ever requested.
            CheckServerVersion();

            var modelInfo = EmbedResourceHandler.GetValue<EmbedResourceHandler.DeviceLocalization, string>(
                EmbedResourceHandler.Headphones,
                modelName);

            // TrimEnd stops a configured trailing slash from producing a double slash before the
            // path.
            var url = $"{UpdateServerUrl.TrimEnd('/')}/firmware/{modelName}/{(isFP ? "usb" : "ota")}/{parentDeviceId}/{currentVersion}/IPUI/{checkedDeviceId}";

            // A 404 here means the server knows no newer firmware, so it comes back as UpToDate
            // rather than an exception.
            return CheckVersion<FirmwareUpdateResponse>(
                url,
                consider404IsUpToDate: true
            );
        }

        public static AppicationUpdateResponse CheckApplicationVersion()
        {
            if (String.IsNullOrEmpty(UpdateServerUrl))
            {
                return new AppicationUpdateResponse() { State = VersionState.Unknown };
            }
            logger.Debug("Checking for updates from server \"{0}\"...", UpdateServerUrl);

            // The version comes from the entry assembly (the launched executable), while the
            // company name comes from the assembly that contains this class.
            var version = Assembly.GetEntryAssembly().GetName().Version;
            var company = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyCompanyAttribute>().Company.ToLower();
            
            var url = $"{UpdateServerUrl.TrimEnd('/')}/setupTool/win/{version}/{company}";

            // A 404 for the application check is read as no newer build being available.
            return CheckVersion<AppicationUpdateResponse>(url, consider404IsUpToDate: true);
        }

        public static ConfigurationUpdateResponse CheckConfigurationVersion(string modelName, DeviceDataProvider.DeviceID parentDeviceId, string checkSum, DeviceDataProvider.DeviceID checkedDeviceId)
        {
            if (String.IsNullOrEmpty(UpdateServerUrl))
            {
                return new ConfigurationUpdateResponse() { State = VersionState.Unknown };
            }
            CheckServerVersion();

            // An empty checksum is replaced so the URL keeps a non-empty checksum segment.
            checkSum = string.IsNullOrEmpty(checkSum) ? ConfigsHelper.EMPTY_CHECKSUM : checkSum;

            var modelInfo = EmbedResourceHandler.GetValue<EmbedResourceHandler.DeviceLocalization, string>(
                EmbedResourceHandler.Headphones,
                modelName);

            var url = $"{UpdateServerUrl.TrimEnd('/')}/configs/{modelName}/{parentDeviceId}/{checkSum}/IPUI/{checkedDeviceId}";
            try
            {
                // With consider404IsUpToDate false, a 404 leaves CheckVersion as a rethrown
                // exception and is turned into NotFound by the handlers below, so callers can tell
                // "server has no config" apart from "config unchanged".
                return CheckVersion<ConfigurationUpdateResponse>(
                    url,
                    consider404IsUpToDate: false
                );
            }
            catch (HttpRequestException httpEx) when (httpEx.Data["StatusCode"] is HttpStatusCode status && status == HttpStatusCode.NotFound)
            {
                // The same 404 rule for the HttpClient transport, which reports it this way.
                return new ConfigurationUpdateResponse()
                {
                    State = VersionState.NotFound,
                    ErrorMessage = httpEx.Message
                };
            }
            catch (WebException webEx)
            {
                // The WebException transport carries the status on its response object, so a 404
                // is recognised here and returned as NotFound with the server's status
                // description.
                if (webEx.Response is HttpWebResponse httpResponse)
                {
                    if (httpResponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        return new ConfigurationUpdateResponse()
                        {
                            State = VersionState.NotFound,
                            ErrorMessage = httpResponse.StatusDescription
                        };
                    }
                }
                // Any other WebException propagates to the caller with its stack trace kept.
                throw;
            }
        }

        /// <summary>
        /// Fetches the bare server URL as an UpdateServerVersion model; a 404 here is not treated
        /// as up to date, so it throws.
        /// </summary>
        private static void CheckServerVersion()
        {
            var versionInfo = CheckVersion<Models.UpdateServerVersion>(
                    UpdateServerUrl.TrimEnd('/'),
                    consider404IsUpToDate: false
            );
            UpdateServerVersion = versionInfo.Version;
        }

        
        /// <summary>
        /// Blocks the calling thread for the whole request; a 200 reply always yields
        /// NewVersionAvailable, and "no update" is signalled only by 304, or by 404 when
        /// consider404IsUpToDate is true.
        /// </summary>
        private static T CheckVersion<T>(string url, bool consider404IsUpToDate)
            where T : UpdateServerResponse, new()
        {
            // Declared outside the try so the finally block can log the URL, the result and any
            // exception.
            Uri requestUri = null;
            string strResult = "";
            Exception exception = null;

            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                // A malformed URL throws here before any request; the general catch records it,
                // and the log then shows the raw url because requestUri is still null.
                requestUri = new Uri(url);
                logger.Debug("(Started) HTTP request to update server: {0}", requestUri.AbsoluteUri);

                HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, requestUri);
                DevicesTracker.AppendTrackingHeaders(requestMessage);

                // GetAwaiter().GetResult() rethrows the task's own exception instead of an
                // AggregateException, so the typed catch blocks below can match it.
                strResult = SetupToolHttpClient.DownloadStringAsync(requestMessage).GetAwaiter().GetResult();

                var response = strResult.FromJson<T>();
                response.State = VersionState.NewVersionAvailable;

                return response;
            }
            catch (HttpRequestException ex)
            {
                logger.Debug("HttpRequestException occurred");
                logger.Debug("Exception Message: {0}", ex.Message);
                logger.Debug("Exception StackTrace: {0}", ex.StackTrace);
                logger.Debug("Exception Source: {0}", ex.Source);

                // The status comes from a "StatusCode" entry in the exception's Data when present,
                // otherwise from a public StatusCode property read by reflection; when neither
                // exists it stays null.
                HttpStatusCode? statusCode =
                    ex.Data.Contains("StatusCode") && ex.Data["StatusCode"] is HttpStatusCode
                        ? (HttpStatusCode)ex.Data["StatusCode"]
                        : ex.GetType()
                            .GetProperty("StatusCode")?
                            .GetValue(ex) as HttpStatusCode?;

                logger.Debug("Exception StatusCode: {0}", statusCode);
                
                // && binds tighter than ||, so 304 is always up to date and 404 only when the flag
                // is set; a null status becomes 0 and matches neither.
                if (statusCode.GetValueOrDefault() == HttpStatusCode.NotModified
                    || statusCode.GetValueOrDefault() == HttpStatusCode.NotFound && consider404IsUpToDate)
                {
                    logger.Debug("HTTP {0} received from update server: {1}. Marking as UpToDate.", statusCode, requestUri.AbsoluteUri);
                    var response = Activator.CreateInstance<T>();
                    response.State = VersionState.UpToDate;
                    // Filling strResult lets the finally block log this synthetic UpToDate reply
                    // as a success, because exception is still null.
                    strResult = response.ToJson();
                    return response;
                }

                // Recording the exception routes the finally block to LogWebException instead of
                // the success log.
                exception = ex;
                throw;
            }
            catch (InvalidOperationException ex)
            {
                logger.Debug("InvalidOperationException occurred");
                exception = ex;
                throw;
            }
            catch (TaskCanceledException ex)
            {
                logger.Debug("TaskCanceledException occurred");
                exception = ex;
                throw;
            }
            catch (Exception ex)
            {
                exception = ex;
                throw;
            }
            finally
            {
                // The finally block also runs on both return paths, so every request gets exactly
                // one finished or failed log line with its elapsed time.
                sw.Stop();
                if (exception == null)
                {
                    logger.Debug("(Finished) HTTP request to update server : {0}, time: {1} ms, result: {2}", requestUri == null ? url : requestUri.AbsoluteUri,  sw.ElapsedMilliseconds, strResult.Prettify());
                }
                else
                {
                    LogWebException(requestUri == null ? url : requestUri.AbsoluteUri, sw, exception);
                }
            }
        }

        /// <summary>
        /// Only a WebException carrying an HttpWebResponse gets its body read into the log; any
        /// failure while reading it is swallowed so logging itself never throws.
        /// </summary>
        public static void LogWebException(string url, Stopwatch sw, Exception exception)
        {
            var webException = exception as WebException;
            HttpWebResponse httpResponse = webException?.Response as HttpWebResponse;
            if (httpResponse != null)
            {
                string errorMessage = "";
                try
                {
                    // Decodes the body with the charset the response declares, falling back to
                    // ASCII when none is given.
                    var encoding = httpResponse.CharacterSet == null ? Encoding.ASCII : Encoding.GetEncoding(httpResponse.CharacterSet);
                    using (var reader = new StreamReader(httpResponse.GetResponseStream(), encoding))
                        errorMessage = reader.ReadToEnd();
                }
                catch { }

                logger.Warn(exception, $"(Failed) HTTP request to update server : {url}, time: {sw.ElapsedMilliseconds} ms, response: {errorMessage}, exception: ");
            }
            else
            {
                logger.Warn(exception, "(Failed) HTTP request to update server : {0}, time: {1} ms, exception: ", url, sw.ElapsedMilliseconds);
            }
        }
    }
}
