/*
 * Gives the embedded web page string-in, JSON-out methods for devices, firmware, downloads,
 * application settings and softphones. Most methods pass a delegate to Execute, which times it,
 * serializes its result with JsonHelper and turns exceptions into JSON objects with message and
 * errorType fields. Devices are addressed by a string key that DeviceID.FromKey converts. Firmware
 * updates follow an order: StartFirmwareUpdate raises OnFirmwareUpdateStarted, and
 * OnFirmwareUpdateDone is raised when GetFirmwareUpdateStatus sees UpToDate or when
 * StopFirmwareUpdate runs. Download state and update info live in the static FileDownloader and
 * UpdatesInfoCache, not in this object.
 */
using CefSharp;
using DeviceDataProvider;
using NLog;
using SetupTool.CallControl;
using SetupTool.Helpers;
using SetupTool.Models;
using SetupTool.Properties;
using SetupTool.Providers;
using SetupTool.Softphones;
using SetupTool.Updates;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Device = DeviceDataProvider.Device;

namespace SetupTool
{
    public class HostInterop
    {
        /// <summary>
        /// Optional. When it is null, no in-call state is added to devices and RemoveDevice does
        /// nothing.
        /// </summary>
        private DeviceStatesList deviceStatesList;

        /// <summary>
        /// Supplies the file path chosen in OpenFirmwareFile.
        /// </summary>
        private IFilesProvider filesProvider;
        /// <summary>
        /// Optional for GetApplicationSettings, which then leaves Softphones unset.
        /// </summary>
        private SoftphonesList softphonesList;
        private Action closeApplication;

        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only the data provider is required; every other dependency defaults to null.
        /// </summary>
        public HostInterop(IDeviceDataProvider dataProvider, IFilesProvider filesProvider = null,
            SoftphonesList softphonesList = null, DeviceStatesList deviceStatesList = null, Action closeApplication = null)
        {
            this.DataProvider = dataProvider;
            this.filesProvider = filesProvider;
            this.softphonesList = softphonesList;
            this.deviceStatesList = deviceStatesList;
            this.closeApplication = closeApplication;
        }

        public IDeviceDataProvider DataProvider { get; private set; }

        public string GetThirdPartyLicenses()
        {
            // Decodes the embedded license bytes with Encoding.Default and returns plain text, not
            // JSON.
            return Encoding.Default.GetString(Resources.licenses);
        }

        public void RemoveDevice(string deviceKey)
        {
            RemoveDevice(DeviceID.FromKey(deviceKey));
        }

        public void RemoveDevice(DeviceID deviceId)
        {
            deviceStatesList?.Remove(deviceId);
        }

        /// <summary>
        /// Each device is extended with update info, and an in-call state string is added when the
        /// state list has an entry for its id.
        /// </summary>
        public string GetDevices()
        {

            return Execute(() =>
            {
                var devices = DataProvider.GetDevices()
                    .Select(d => DeviceExtension.AddUpdateInfo(d))
                    .ToList();
                devices.ForEach(d =>
                {
                    logger.Trace("DeviceId: {0}", d.DeviceId);
                    var state = deviceStatesList?.Get(d.DeviceId);
                    if (state != null)
                    {
                        d.InCallState = DeviceStatePresenter.StateToString(state);
                    }
                });
                return devices;
            });
        }

        public string GetDevice(string deviceKey)
        {
           return Execute(() => 
            {
                var dev = DataProvider.GetDevice(DeviceID.FromKey(deviceKey));
                dev = DeviceExtension.AddUpdateInfo(dev);
                if (dev == null)
                {
                    logger.Trace("DeviceId: null");
                }
                else
                {
                    logger.Trace("DeviceId: {0}", dev.DeviceId);
                }
                // The state is looked up only for a non-null device, and the cast expects
                // AddUpdateInfo to have produced a DeviceExtended.
                var state = dev == null ? null : deviceStatesList?.Get(dev.DeviceId);
                if (state != null)
                {
                    ((DeviceExtended)dev).InCallState = DeviceStatePresenter.StateToString(state);
                }
                return dev;
            });
        }

        public string CheckFirmwareUpdate(string deviceKey)
        {
            return Execute(() =>
            {
                var device = DataProvider.GetDevice(DeviceID.FromKey(deviceKey));
                // Uses the IPUI of the first connected registration, or null when none is
                // connected.
                var ipui = DataProvider.GetRegistrations(device.DeviceId)
                        .FirstOrDefault(r => r.isConnected)?.IPUI;
                UpdatesInfoCache.RefreshFirmwareUpdateInfo(device, ipui);
                return Success;
            });
        }

        public string CheckApplicationUpdate()
        {
            return Execute(() =>
            {
                UpdatesInfoCache.RefreshApplicationUpdateInfo();
                return Success;
            });
        }

        /// <summary>
        /// Level names match case-sensitively, and an unknown level writes nothing. Any logging
        /// exception is discarded, so the call always returns the serialized Success.
        /// </summary>
        public string WriteLog(string logLevel, string log)
        {
            try
            {
                switch (logLevel)
                {
                    case "Trace":
                        logger.Trace(log);
                        break;
                    case "Debug":
                        logger.Debug(log);
                        break;
                    case "Info":
                        logger.Info(log);
                        break;
                    case "Warn":
                        logger.Warn(log);
                        break;
                    case "Error":
                        logger.Error(log);
                        break;
                }
            }
            catch(Exception ex)
            {
            }
            return JsonHelper.ToJson(Success);
        }

        public string UpdateSettings(string deviceKey, string settingsJson)
        {
            return Execute(() =>
            {
                var newSettings = JsonHelper.FromJson<DeviceSettings>(settingsJson);
                return DataProvider.UpdateSettings(DeviceID.FromKey(deviceKey), newSettings);
            });
        }

        /// <summary>
        /// Returned through JsonHelper, so the page receives it as a JSON string.
        /// </summary>
        public const string Success = "Success";

        public string Restart(string deviceKey)
        {
            return Execute(() =>
            {
                DataProvider.Restart(DeviceID.FromKey(deviceKey));
                // Blocks the calling thread for one second after the restart request before
                // reporting success.
                Thread.Sleep(1000);
                return Success;
            });
        }

        public string FactoryReset(string deviceKey)
        {
            return Execute(() =>
            {
                var id = DeviceID.FromKey(deviceKey);
                DataProvider.FactoryReset(id);
                // Clears the locally stored server config for the same id. It runs only if
                // FactoryReset did not throw.
                ConfigsHelper.ClearServerConfig(id);
                return Success;
            });
        }

        public string ClearRegistrations(string deviceKey)
        {
            return Execute(() =>
            {
                DataProvider.ClearRegistrations(DeviceID.FromKey(deviceKey));
                return Success;
            });
        }

        /// <summary>
        /// Returns JSON null when no file was chosen or GetFirmwareInfo does not recognize it.
        /// Otherwise returns the file name, size, path and the firmware's build time, device id and
        /// model name.
        /// </summary>
        public string OpenFirmwareFile()
        {

            return Execute(() =>
            {
                var path = filesProvider.Open();
                if (!string.IsNullOrEmpty(path))
                {
                    var info = DataProvider.GetFirmwareInfo(path);
                    if (info != null)
                    {
                        var fileInfo = new FileInfo(path);
                        return new
                        {
                            name = fileInfo.Name,
                            size = fileInfo.Length,
                            path = path,
                            buildTime = info.buildTime,
                            deviceId = info.deviceId,
                            modelName = info.modelName
                        };
                    }
                }
                return null;
            });
        }

        /// <summary>
        /// Builds the same result shape as OpenFirmwareFile, but for a path the caller supplies.
        /// </summary>
        public string GetFirmwareFileInfo(string filePath)
        {

            return Execute(() =>
            {
                if (!string.IsNullOrEmpty(filePath))
                {
                    var info = DataProvider.GetFirmwareInfo(filePath);
                    if (info != null)
                    {
                        var fileInfo = new FileInfo(filePath);
                        return new
                        {
                            name = fileInfo.Name,
                            size = fileInfo.Length,
                            path = filePath,
                            buildTime = info.buildTime,
                            deviceId = info.deviceId,
                            modelName = info.modelName
                        };
                    }
                }
                return null;
            });
        }

        public string GetSettings(string deviceKey)
        {
            return Execute(() =>
            {
                var id = DeviceID.FromKey(deviceKey);
                return DeviceSettingsExtender.AddExtendedInfo(DataProvider.GetSettings(id), id, DataProvider);
            });
        }

        public string GetRegistrations(string deviceKey)
        {
            return Execute(() =>
            {
                return DataProvider.GetRegistrations(DeviceID.FromKey(deviceKey));
            });
        }

        public event Action<DeviceID> OnFirmwareUpdateStarted;
        public event Action OnFirmwareUpdateDone;

        public string StartFirmwareUpdate(string deviceKey, string path)
        {
            return Execute(() =>
            {
                var id = DeviceID.FromKey(deviceKey);
                DataProvider.StartFirmwareUpdate(id, path);
                // Cancels any download tracked under this path, whether it is a URL or a path,
                // once the device has accepted the firmware.
                FileDownloader.CancelDownload(path);
                OnFirmwareUpdateStarted?.Invoke(id);
                return Success;
            });
        }

        public string GetFirmwareUpdateStatus(string deviceKey)
        {
            return Execute(() =>
            {
                var id = DeviceID.FromKey(deviceKey);
                var status = DataProvider.GetFirmwareUpdateStatus(id);
                // Only UpToDate completes the update and raises Done; other states are returned
                // unchanged. Every poll that sees UpToDate repeats both steps.
                if (status.state == FirmwareUpdateState.UpToDate)
                {
                    DataProvider.CompleteFirmwareUpdate(id);
                    OnFirmwareUpdateDone?.Invoke();
                }
                return status;
            });
        }

        public string StopFirmwareUpdate(string deviceKey)
        {
            return Execute(() =>
            {
                var id = DeviceID.FromKey(deviceKey);
                DataProvider.StopFirmwareUpdate(id);
                OnFirmwareUpdateDone?.Invoke();
                return Success;
            });
        }

        /// <summary>
        /// Version and build date are read outside Execute, so errors there are not converted to
        /// JSON. Each call logs them at Info.
        /// </summary>
        public string GetApplicationSettings()
        {
            string version = "";
            string buildDate = "";
            Program.GetVersionInfo(ref version);
            Program.GetBuildDate(ref buildDate);
            logger.Info("Application Version:" + version + ", Build date:" + buildDate);
            return Execute(() =>
            {
                var appSettings = new ApplicationSettings
                {
                    Version = version,
                    UpdateServerUrl = Settings.Default.UpdateServerUrl?.Trim(),
                    SelectedDeviceId = Settings.Default.SelectedDeviceId,
                    UpdatesCheckInterval = Settings.Default.UpdatesCheckInterval,
                    TargetSoftphone = Settings.Default.TargetSoftphone,
                    ApplicationLanguage  = Settings.Default.ApplicationLanguage
                };
                var appUpdate = UpdatesInfoCache.GetApplicationUpdateInfo();
                // When a newer version exists, a download of its link starts at once. The JSON
                // returned by StartFileDownload is discarded here.
                if (appUpdate.State == VersionState.NewVersionAvailable)
                {
                    StartFileDownload(appUpdate.Link);
                    appSettings.NewApplicationVersion = appUpdate.Version;
                    appSettings.NewApplicationVersionUrl = appUpdate.Link;
                }
                if (softphonesList != null)
                {
                    appSettings.Softphones = softphonesList.Select(sf => new Softphone
                    {
                        Name = sf.DisplayName,
                        Enabled = sf.Enabled,
                        Connected = sf.Connected,
                        CanBeDisabled = sf.USBInterfaceType == USBInterfaceType.HSAPI
                    }).ToList();
                }
                return appSettings;
            });
        }

        public string UpdateApplicationSettings(string appSettingsJson)
        {
            return Execute(() =>
            {
                var appSettings = JsonHelper.FromJson<ApplicationSettings>(appSettingsJson);
                // Only non-empty fields overwrite stored settings; empty or null ones keep their
                // values. UpdateServerUrl and Version from the JSON are never written, and Save
                // runs on every call.
                if (!string.IsNullOrEmpty(appSettings.UpdatesCheckInterval))
                {
                    Settings.Default.UpdatesCheckInterval = appSettings.UpdatesCheckInterval;
                }
                if (!string.IsNullOrEmpty(appSettings.SelectedDeviceId))
                {
                    Settings.Default.SelectedDeviceId = appSettings.SelectedDeviceId;
                }
                if (!string.IsNullOrEmpty(appSettings.TargetSoftphone))
                {
                    Settings.Default.TargetSoftphone = appSettings.TargetSoftphone;
                }
                if (!string.IsNullOrEmpty(appSettings.ApplicationLanguage) && 
                        Settings.Default.ApplicationLanguage != appSettings.ApplicationLanguage)
                {
                    Settings.Default.ApplicationLanguage = appSettings.ApplicationLanguage;
                }
                Settings.Default.Save();
                return Success;
            });
        }

        public string UpdateSoftphoneState(string name, bool enabled)
        {
            return Execute(() =>
            {
                if (enabled)
                {
                    softphonesList.Enable(name);
                }
                else
                {
                    softphonesList.Disable(name);
                }
                return Success;
            });
        }

        public string StartFileDownload(string url)
        {
            return Execute(() =>
            {
                var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), Path.GetFileName(url));
                FileDownloader.StartDownload(url, path);
                return Success;
            });
        }

        public string GetFileDownloadStatus(string url)
        {
            return Execute(() =>
            {
                var status = FileDownloader.GetDownloadStatus(url);
                // No known download for this URL is reported as Success. A stored error is
                // rethrown so that Execute maps it into an error object.
                if (status == null)
                {
                    return Success;
                }
                if (status.Error != null)
                {
                    throw status.Error;
                }
                return status;
            });
        }

        public string CancelFileDownload(string urlOrPath)
        {
            return Execute(() =>
            {
                FileDownloader.CancelDownload(urlOrPath);
                return Success;
            });
        }

        public string VerifyFirmware(string firmwarePath, string signaturePath)
        {
            return Execute(() =>
            {
                FirmwareVerification.VerifySignature(firmwarePath, signaturePath);
                // If verification throws, the signature download is not cancelled and the
                // exception becomes a JSON error.
                FileDownloader.CancelDownload(signaturePath);
                return Success;
            });
        }

        public string RunAppInstaller(string installerFilePath)
        {
            return Execute(() =>
            {
                logger.Info("Entered delegate function RunAppInstaller");
                var startInfo = new System.Diagnostics.ProcessStartInfo(installerFilePath);
                // The installer receives "tenant=" plus the trimmed update server URL, or just
                // "tenant=" when none is set.
                startInfo.Arguments = "tenant=" + Settings.Default.UpdateServerUrl?.Trim();
                System.Diagnostics.Process.Start(startInfo);
                Thread.Sleep(1000);
                logger.Info("Leaving delegate function RunAppInstaller");
                return Success;
            });
        }

        /// <summary>
        /// Example: "The remote server returned an error: (404) Not Found." gives
        /// ERROR_UPDATE_SERVER_FILE_REMOVED with no params. Any other message gives
        /// ERROR_UPDATE_SERVER with the message as its only param. Nothing is logged.
        /// </summary>
        private string HandleUpdateServerException(Exception ex)
        {
            if(ex.Message != null && ex.Message.Contains("404"))
            {
                return JsonHelper.ToJson(new { message = ex.Message, errorType = "ERROR_UPDATE_SERVER_FILE_REMOVED" });
            }
            return JsonHelper.ToJson(new { message = ex.Message, errorType = "ERROR_UPDATE_SERVER", errorParams = new[] { ex.Message } });
        }

        public string Execute(Func<object> func)
        {
            try
            {
                // StackTrace(1) skips Execute's own frame, so frame 0 is the caller, such as
                // GetDevices. Its name is used only in log text.
                var method = new System.Diagnostics.StackTrace(1).GetFrame(0).GetMethod();

                logger.Debug("Executing {0}", method.Name);
                var sw = new System.Diagnostics.Stopwatch();
                sw.Start();
                var ret = func();
                sw.Stop();
                // Serialization happens after the stopwatch stops, so the logged time covers only
                // the delegate.
                var json = JsonHelper.ToJson(ret);
                logger.Debug("Finished {0}, time: {1}, result: {2}", method.Name, sw.ElapsedMilliseconds, json);

                return json;
            }
            catch (DeviceDataProviderException e)
            {
                logger.Warn(e);
                return JsonHelper.ToJson(new { message = e.ApiErrorMessage, errorType = e.ApiErrorType, errorParams = e.MessageParams });
            }
            catch (SetupToolException se)
            {
                logger.Warn(se);
                return JsonHelper.ToJson(new { message = se.ApiErrorMessage, errorType = se.ApiErrorType, errorParams = se.MessageParams });
            }
            catch (System.Net.WebException ex)
            {
                return HandleUpdateServerException(ex);
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                return HandleUpdateServerException(ex);
            }
            catch (InvalidOperationException ex)
            {
                return HandleUpdateServerException(ex);
            }
            catch (TaskCanceledException ex)
            {
                return HandleUpdateServerException(ex);
            }           
            catch (Exception ex)
            {
                logger.Error(ex);
                // Uses the zero value of ErrorType for every other exception.
                var type = default(ErrorType);
                logger.Error("Error type used to lookup the message in GUI is: {0}", type);
                return JsonHelper.ToJson(new { message = ex.Message, errorType = type });
            }
        }

        public void CloseApplication()
        {
            closeApplication?.Invoke();
        }

        public void OpenUrl(string url)
        {
            // UseShellExecute hands the URL to the shell, which opens it with the default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
