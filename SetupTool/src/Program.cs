/*
 * Entry point of a tray application that manages headset devices, softphones and updates. Main
 * backs up the config file and runs a single instance. It then writes the log header, upgrades
 * settings and prepares a UI-thread form that is hidden or shown. A background task builds the
 * device provider, softphone list, host interop, update monitor and device tracker, subscribes to
 * their events and asks for the main form. Most handlers below forward events to the main form
 * only while it exists and is not disposed, and log rather than rethrow failures. FwuDeviceId is
 * shared between the firmware-update handlers and the exit path, so an update in progress can be
 * stopped on exit.
 */
using System;
using System.Linq;
using System.Configuration;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SetupTool.Helpers;
using SetupTool.Updates;
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Targets;
using NAudio.CoreAudioApi;
using SetupTool.Softphones;
using SetupTool.Properties;
using SetupTool.Softphones.MS;
using SetupTool.Softphones.Galdevia;
using SetupTool.Models;
using DeviceDataProvider;
using SetupTool.Providers;

namespace SetupTool
{
    static class Program
    {
        /// <summary>
        /// Tray menu shared with the exit, session-end and firmware handlers; the session-end
        /// handler may null its icon.
        /// </summary>
        internal static SysTrayMenu sysTrayMenu;
        private static UpdatesMonitor updateMonitor;
        private static DevicesTracker devicesTracker;
        /// <summary>
        /// Null until the first display request reaches CreateMainForm; replaced with a new Main
        /// whenever the previous one has been disposed.
        /// </summary>
        internal static Main MainForm;
        private static IDeviceDataProvider deviceDataProvider;
        private static HostInterop hostInterop;
        private static string webUIBaseUrl;
        private static string cultureName;
        private static SoftphonesList softphonesList;
        private static DeviceStatesList deviceStatesList;
        /// <summary>
        /// True only when the form exists and has not been disposed, so it stays true while the
        /// form is merely hidden.
        /// </summary>
        internal static bool IsGUIAvailable { get => MainForm != null && !MainForm.IsDisposed;
        }

        /// <summary>
        /// Signature shared by CreateMainForm and BringMainFormToFront, so ShowMainForm can pick
        /// one and call it on the UI thread.
        /// </summary>
        delegate void DisplayFormMethod(
            string screenName,
            bool hide = false);

        static readonly Logger logger = LogManager.GetCurrentClassLogger();
        static readonly Logger callControlLogger = LogManager.GetLogger("callControl");        
        /// <summary>
        /// Form owned by the main thread whose handle serves as the target for BeginInvoke from
        /// background threads; it is also passed to every Main instance.
        /// </summary>
        static readonly Form keepUIThreadForm = new SplashAndMainThreadForm();

        /// <summary>
        /// A default DeviceID means no firmware update is running; HostInterop's start and done
        /// events set and reset it.
        /// </summary>
        private static DeviceDataProvider.DeviceID FwuDeviceId { get; set; } = new DeviceDataProvider.DeviceID();

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Runs before any settings access, so a copy of the config exists for the restore
                // path in the ConfigurationErrorsException handler.
                ConfigsHelper.TryBackupConfigFile();
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                SingleInstanceApplication.Run(args, () =>
                {
                    // Filled through ref parameters by the two helpers below and used for both the
                    // log file header and the startup log line.
                    string version = "";
                    string buildDate = "";

                    GetVersionInfo(ref version);
                    GetBuildDate(ref buildDate);

                    SetLogHeader(version, buildDate);
                    callControlLogger.Info("Starting the application. " +
                        "Version:" + version + ", Build date:" + buildDate);

                    // Runs once after an install that resets UpgradeRequired to true; clearing and
                    // saving it stops the upgrade from repeating on the next start.
                    if (Settings.Default.UpgradeRequired)
                    {
                        Settings.Default.Upgrade();
                        // Each setting is set to its value, so Save writes it even where it is
                        // still the default (Mono writes an unset default as an empty value).
                        foreach (SettingsProperty property in Settings.Default.Properties)
                            Settings.Default[property.Name] = Settings.Default[property.Name];
                        Settings.Default.UpgradeRequired = false;
                        Settings.Default.Save();
                    }

                    // Sets only the UI culture of the current thread; a later ApplicationLanguage
                    // change is applied again in Default_PropertyChanged.
                    Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(Settings.Default.ApplicationLanguage);
                    // The flag is compared case-insensitively, so both -hide and -HIDE start the
                    // app with its window hidden.
                    bool hideUI = args.Any(a => a.ToLower() == "-hide");

                    if (hideUI)
                    {
                        // Reading Handle creates the window handle without showing the form.
                        // Without a handle, the InvokeRequired and BeginInvoke calls that
                        // ShowMainForm makes from the background task would have no UI thread to
                        // post to.
                        _ = keepUIThreadForm.Handle;
                    }
                    else
                    {
                        keepUIThreadForm.Show();
                    }

                    sysTrayMenu = new SysTrayMenu();
                    sysTrayMenu.OnOpen += SysTrayMenu_OnOpen;
                    sysTrayMenu.OnExit += SysTrayMenu_OnExit;

                    Settings.Default.PropertyChanged += Default_PropertyChanged;
                    SystemEvents.SessionEnded += SystemEvents_SessionEnded;
                    SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

                    // Provider and service setup runs on a thread-pool thread while the main
                    // thread enters the message loop below. That is why ShowMainForm at the end of
                    // this task must marshal back to the UI thread.
                    Task.Run(() =>
                    {
                        // -test, matched case-insensitively, selects the test provider; every
                        // other run uses the HsDeviceDataProvider.
                        deviceDataProvider = args.Any(a => a.ToLower() == "-test") ? new TestDeviceDataProvider() : new HsDeviceDataProvider();
                        webUIBaseUrl = "embed://Embed/index.html";

                        // GetUICultureName returns the current thread's culture name. The device
                        // provider receives that culture, while the UI uses the
                        // ApplicationLanguage setting.
                        cultureName = GetUICultureName(args.FirstOrDefault(p => p.StartsWith("--culture-name=")));
                        HsDeviceDataProvider.SetCultureInfo(System.Globalization.CultureInfo.GetCultureInfo(cultureName));

                        // The states list is built first because the softphone list and
                        // HostInterop both take it.
                        deviceStatesList = new DeviceStatesList(deviceDataProvider);

                        softphonesList = new SoftphonesList(deviceDataProvider, deviceStatesList);
                        // Handlers are attached before the softphones are registered, so events
                        // raised during registration already reach the UI refresh handlers.
                        softphonesList.OnSoftphoneEvent += SoftphonesList_OnSoftphoneEvent;
                        softphonesList.OnSoftphoneStateChanged += SoftphonesList_OnSoftphoneStateChanged;

                        softphonesList.Register(new MSTeams());
                        softphonesList.Register(new GaldeviaEquinox(deviceDataProvider));
                        softphonesList.Register(new GaldeviaOneXAgent(deviceDataProvider));

                        var fwFilesProvider = new LocalFWFilesProvider();
                        // ConfirmedFormClose is handed in as a callback; it marshals to the form's
                        // thread itself, so HostInterop may call it from any thread.
                        hostInterop = new HostInterop(deviceDataProvider,
                            fwFilesProvider,
                            softphonesList,
                            deviceStatesList,
                            ConfirmedFormClose);

                        hostInterop.OnFirmwareUpdateStarted += HostInterop_OnFirmwareUpdateStarted;
                        hostInterop.OnFirmwareUpdateDone += HostInterop_OnFirmwareUpdateDone;

                        updateMonitor = new UpdatesMonitor(deviceDataProvider);
                        updateMonitor.OnDisplayAppUpdateScreen += UpdateMonitor_OnDisplayAppUpdateScreen;
                        updateMonitor.OnDisplayFirmwareUpdateScreen += UpdateMonitor_OnDisplayFirmwareUpdateScreen;
                        updateMonitor.OnFirmwareUpdateInfoChanged += UpdateMonitor_OnFirmwareUpdateInfoChanged;
                        updateMonitor.OnApplicationUpdateInfoChanged += UpdateMonitor_OnApplicationUpdateInfoChanged;
                        updateMonitor.OnConfigUpdateAvailable += UpdateMonitor_OnConfigUpdateAvailable;
                        // The interval comes from settings; a later UpdatesCheckInterval change
                        // restarts the monitor again with the second argument false.
                        updateMonitor.SetIntervalAndRestart(Settings.Default.UpdatesCheckInterval, true);

                        devicesTracker = new DevicesTracker(deviceDataProvider);

                        // Device events are subscribed last, after softphonesList, hostInterop and
                        // the update monitor are assigned, because the insert and remove handlers
                        // use those fields.
                        deviceDataProvider.OnDeviceInserted += DeviceDataProvider_OnDeviceInserted;
                        deviceDataProvider.OnDeviceRemoved += DeviceDataProvider_OnDeviceRemoved;
                        deviceDataProvider.OnConfigMessage += DeviceDataProvider_OnConfigMessage;
                        deviceDataProvider.OnUpdateHeadsetStatusMessage += DeviceDataProvider_OnUpdateHeadsetStatusMessage;

                        // Called on the background task, so ShowMainForm posts the form creation
                        // to keepUIThreadForm's thread. With -hide, the form is built but not
                        // shown.
                        ShowMainForm(hide: hideUI);
                    });

                    // A message loop without a main form, so closing or disposing Main does not
                    // end the process; it keeps pumping for the tray icon and keepUIThreadForm.
                    Application.Run();
                },
                () =>
                {
                    // Second callback handed to SingleInstanceApplication.Run; it shows the
                    // existing form and does nothing until MainForm has been assigned.
                    if (MainForm != null) ShowMainForm();
                });
            }
            catch (ConfigurationErrorsException ex)
            {
                // The exception may carry no file name itself. The loop walks InnerException until
                // one is a ConfigurationErrorsException with a non-empty Filename. For an outer
                // exception with no name wrapping one naming a user.config path, that inner path
                // is used. Inner exceptions of other types give null and the walk goes on; if none
                // has a name, the empty value is passed on.
                string configFilePath = ex.Filename;
                Exception innerException = ex;
                while (string.IsNullOrEmpty(configFilePath) && (innerException = innerException?.InnerException) != null)
                {
                    configFilePath = (innerException as ConfigurationErrorsException)?.Filename;
                }

                // When the restore fails, nothing else happens here and Main returns, ending the
                // application.
                if (ConfigsHelper.TryToRestoreConfigFileFromBackup(configFilePath))
                {
                    logger.Warn("Configs were restored from backup because of config file corruption.");

                    // Restart starts a new process; Environment.Exit(0) then ends this one at once
                    // so two instances do not run side by side.
                    Application.Restart();
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        #region UI and File helpers
        private static string GetUICultureName(string param)
        {
            // Returns the current thread's formatting culture name, not its UI culture.
            return Thread.CurrentThread.CurrentCulture.Name;
        }

        private static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            try
            {
                if (e.Mode == PowerModes.Suspend)
                {
                    logger.Info("The system is about to suspend");
                }
                else if (e.Mode == PowerModes.Resume)
                {
                    logger.Info("The system is resumed from a suspend mode");

                    // On resume, every softphone that still records an active device has that
                    // device unset, and the active device is then synchronised again from scratch.
                    softphonesList.ForEach(sf =>
                    {
                        if(sf.ActiveDeviceId.HasValue)
                            softphonesList.UnsetIfDeviceIsActive(sf.ActiveDeviceId);
                    });
                    softphonesList.SyncActiveDevice(false);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e)
        {
            try
            {
                // The icon is disposed and nulled so the shutdown path in MainForm_FormClosing,
                // which checks for null, does not touch a disposed icon.
                if (sysTrayMenu != null && sysTrayMenu.trayIcon != null)
                {
                    sysTrayMenu.trayIcon.Dispose();
                    sysTrayMenu.trayIcon = null;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void SetLogHeader(string version, string buildDate)
        {
            // Version and build date go into the header, so a file written by another build starts
            // with a different first line.
            string logHeader = "-------- Application Version:" + version + ", Build date:" + buildDate + " --------";
            LoggingConfiguration cfg = LogManager.Configuration;
            var allTargets = LogManager.Configuration.AllTargets.ToList();
            // Target names are split on commas with no trimming, so an entry only matches a target
            // whose name equals it exactly, spaces included.
            string[] archiveOnStartupNLogFileTargets = Settings.Default.AllowArchiveOnStartupNLogFileTargets.Split(',');
            foreach (Target target in allTargets)
            {
                if (archiveOnStartupNLogFileTargets.Contains(target.Name))
                {
                    FileTarget fileTarget = target as FileTarget;
                    if (fileTarget != null)
                    {
                        fileTarget.Header = logHeader;

                        string firstLineInFile = string.Empty;
                        try
                        {
                            // The file name layout is rendered with an empty log event to get the
                            // current log path; a missing or unreadable file falls to the catch
                            // and counts as empty.
                            using (System.IO.StreamReader oFile = new System.IO.StreamReader(System.IO.Path.GetFullPath(fileTarget.FileName.Render(NLog.LogEventInfo.CreateNullEvent()))))
                            {
                                firstLineInFile = oFile.ReadLine();
                                oFile.Close();
                            }
                        }
                        catch
                        {
                            firstLineInFile = string.Empty;
                        }

                        // Archive on startup only when the existing file starts with a different
                        // header. For example, a file begun by version 1.2 is archived when 1.3
                        // starts, while a restart of the same build, an empty file or a missing
                        // file keeps appending.
                        if (firstLineInFile != string.Empty && !firstLineInFile.Equals(logHeader))
                        {
                            fileTarget.ArchiveOldFileOnStartup = true;
                        }
                        else
                        {
                            fileTarget.ArchiveOldFileOnStartup = false;
                        }
                    }
                }
            }
            // Assigning the configuration back and reconfiguring the loggers applies the changed
            // Header and ArchiveOldFileOnStartup values to loggers already created.
            LogManager.Configuration = cfg;
            LogManager.ReconfigExistingLoggers();
        }

        public static void GetVersionInfo(ref string version)
        {
            version = typeof(Program).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
        }

        public static void GetBuildDate(ref string buildDate)
        {
            // Taken from the assembly file's last-write time, so copying or touching the file
            // changes the reported date.
            buildDate = System.IO.File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm");
        }

        public static void CheckForUpdates()
        {
            updateMonitor.CheckForUpdates();
        }

        private static void ConfirmedFormClose()
        {
            // Without a live form there is nothing to close and the call does nothing; otherwise
            // the close is posted to the form's own thread.
            if (IsGUIAvailable)
            {
                MainForm.BeginInvoke(new Action(() =>
                {
                    logger.Info("Closing the form");

                    MainForm.ConfirmedFormClose();
                }));
            }
        }
        #endregion

        private static void SoftphonesList_OnSoftphoneStateChanged()
        {
            try
            {
                if (IsGUIAvailable)
                {
                    MainForm.RefreshApplicationSettings();
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Exception objects of any other type are not logged; IsTerminating only picks the
            // message text.
            if (e.ExceptionObject is Exception exception)
            {
                if (e.IsTerminating)
                {
                    logger.Error(exception, "Terminating Exception Occured: ");
                }
                else
                {
                    logger.Error(exception, "Unhandled Exception Occured: ");
                }
            }
        }

        private static void SoftphonesList_OnSoftphoneEvent(SoftphoneBase softphone)
        {
            try
            {
                if (IsGUIAvailable)
                {
                    MainForm.RefreshDevices();
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void DeviceDataProvider_OnDeviceInserted(object sender, UsbDeviceEventArgs args)
        {
            try
            {
                // The device is looked up in the provider's current list by id; if it is not
                // listed, the event is ignored entirely.
                var device = deviceDataProvider.GetDevices().Find(d => d.DeviceId == args.deviceId);
                if (device != null)
                {
                    DevicesTracker.TrackDevice(deviceDataProvider, device);
                    // The active device is synchronised before the UI is told, so the form sees
                    // the updated softphone state when it adds the device.
                    softphonesList.SyncActiveDevice(true);
                    if (IsGUIAvailable)
                    {
                        MainForm.AddDevice(args.deviceId);
                    }

                    logger.Trace(JsonHelper.ToJson(device));
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void DeviceDataProvider_OnDeviceRemoved(object sender, UsbDeviceEventArgs args)
        {
            try
            {
                // Host interop forgets the device first, then any softphone using it as its active
                // device is cleared and resynchronised, and only then is the UI updated.
                hostInterop.RemoveDevice(args.deviceId);
                softphonesList.UnsetIfDeviceIsActive(args.deviceId);
                softphonesList.SyncActiveDevice(true);
                if (IsGUIAvailable)
                {
                    MainForm.RemoveDevice(args.deviceId);
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void DeviceDataProvider_OnConfigMessage(object sender, ConfigMessageArgs args)
        {
            try
            {
                // Without a form, config messages are dropped, since every branch only refreshes
                // UI state.
                if (IsGUIAvailable && args != null)
                {
                    // Wireless headset and smart-release messages refresh the device list,
                    // registration messages refresh one device's settings, and every other type
                    // refreshes both for that device.
                    if (args.hsMessage == ConfigMessageType.WirelessHeadsetStatus)
                    {
                        MainForm.RefreshDevices();
                    }
                    else if (args.hsMessage == ConfigMessageType.SmartReleaseStatus)
                    {
                        MainForm.RefreshDevices();
                    }
                    else if (args.hsMessage == ConfigMessageType.RegistrationsStatus)
                    {
                        MainForm.RefreshDeviceSettings(args.deviceId);
                    }
                    else
                    {
                        MainForm.RefreshDevicesAndSettings(args.deviceId);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void DeviceDataProvider_OnUpdateHeadsetStatusMessage(object sender, UpdateHeadsetStatusMessageArgs args)
        {
            try
            {
                using MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
                // Each active recording endpoint is mapped to a DeviceID through its friendly name
                // and disposed after use. Every endpoint whose id equals the event's device gets
                // the mute state.
                foreach (MMDevice wdsDevice in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                using (wdsDevice)
                {
                    DeviceID deviceId = deviceDataProvider.GetDeviceIdFromFriendlyName(wdsDevice.FriendlyName, AudioDeviceType.RecordingDevice);
                    if (args.deviceId == deviceId)
                    {
                        // Mute is true only for MuteOn; MuteOff unmutes the endpoint.
                        wdsDevice.AudioEndpointVolume.Mute = (args.hsEvent == HeadsetStatusEventType.MuteOn);
                        logger.Trace("Mute status for Windows device has been set to: {0}", args.hsEvent);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void HostInterop_OnFirmwareUpdateStarted(DeviceID deviceId)
        {
            try
            {
                // Recorded so the done handler can clear that device's cached update info and the
                // exit path can stop the update; exit stays disabled until the done event.
                FwuDeviceId = deviceId;
                sysTrayMenu.DisableExitButton();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void HostInterop_OnFirmwareUpdateDone()
        {
            try
            {
                var prevFwuDeviceId = FwuDeviceId;
                // The id is reset to a default before the cache is cleared, so a failure in the
                // cache removal still leaves no update marked as running.
                FwuDeviceId = new DeviceDataProvider.DeviceID();

                UpdatesInfoCache.RemoveCacheForDevice(prevFwuDeviceId);
                sysTrayMenu.EnableExitButton();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void UpdateMonitor_OnConfigUpdateAvailable(DeviceExtended device, DeviceDataProvider.IDeviceDataProvider deviceDataProvider)
        {
            try
            {
                // Starts from the server config saved for the device itself.
                ConfigFromUpdateServer configFromUpdateServer = ConfigsHelper.GetSavedServerConfig(device.DeviceId);

                // Use base configurations for headsets (Current config from headset take precedence over configurations from device)
                Registration registration = deviceDataProvider.GetRegistrations(device.DeviceId).FirstOrDefault(r => r.isConnected);
                if (registration != null)
                {
                    // The saved config for the connected headset's IPUI is merged on top of the
                    // device's config; without a connected registration, the device config is used
                    // as is.
                    JsonHelper.Populate(JsonHelper.ToJson(ConfigsHelper.GetSavedServerConfig(registration.IPUI)), configFromUpdateServer);
                }

                logger.Trace("New configuration from update server: {0}", JsonHelper.ToJson(configFromUpdateServer));

                // Current settings are read from the device and the server DeviceSettings are
                // merged into them, so settings the server config does not carry keep their
                // current values before the result is written back.
                DeviceDataProvider.DeviceSettings deviceSettingsCurrent = deviceDataProvider.GetSettings(device.DeviceId);
                logger.Trace("Current device settings: {0}", JsonHelper.ToJson(deviceSettingsCurrent));

                JsonHelper.Populate(JsonHelper.ToJson(configFromUpdateServer.DeviceSettings), deviceSettingsCurrent);
                logger.Trace("New device settings: {0}", JsonHelper.ToJson(deviceSettingsCurrent));
                deviceDataProvider.UpdateSettings(device.DeviceId, deviceSettingsCurrent);
                logger.Trace("New settings applied to device: {0}", device.DeviceId);

                if (IsGUIAvailable)
                {
                    MainForm.RefreshDeviceSettings(device.DeviceId);
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void UpdateMonitor_OnFirmwareUpdateInfoChanged()
        {
            try
            {
                if (IsGUIAvailable)
                {
                    MainForm.RefreshDevices();
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void UpdateMonitor_OnApplicationUpdateInfoChanged()
        {
            try
            {
                if (IsGUIAvailable)
                {
                    MainForm.RefreshApplicationSettings();
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void ShowMainForm(string screenName = "", bool hide = false)
        {
            try
            {
                DisplayFormMethod displayFormMethod;

                // A missing or hidden form goes to CreateMainForm, which either builds a new form
                // or shows the hidden one. A visible form goes to BringMainFormToFront, which can
                // also navigate to screenName.
                if (MainForm == null || !MainForm.Visible)
                    displayFormMethod = CreateMainForm;
                else
                    displayFormMethod = BringMainFormToFront;

                // The method is chosen on the calling thread, but it always runs on
                // keepUIThreadForm's thread; from the background task or update events, it is
                // posted there.
                if (keepUIThreadForm.InvokeRequired)
                {
                    keepUIThreadForm.BeginInvoke(new Action(() =>
                    {
                        logger.Info("Displaying the form");
                        displayFormMethod(screenName,hide);
                    }));
                }
                else
                {
                    displayFormMethod(screenName, hide);
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }
        private static void CreateMainForm(string screenName, bool hide = false)
        {
            try
            {
                // A new form is built only when none exists or the last one was disposed; with
                // hide set, it is created but not shown, as for the -hide start.
                if (!IsGUIAvailable)
                {
                    MainForm = new Main(hostInterop, webUIBaseUrl, cultureName, screenName, keepUIThreadForm)
                    {
                        WindowState = FormWindowState.Normal,
                    };

                    MainForm.FormClosing += MainForm_FormClosing;

                    if (!hide)
                    {
                        MainForm.Show();
                        MainForm.Activate();
                    }
                }
                else if ((MainForm != null) && (MainForm.Visible == false) && !hide)
                {

                    MainForm.Show();
                    MainForm.Activate();

                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.WindowsShutDown)
            {
                // The tray icon is hidden during Windows shutdown so it does not linger. This
                // handler is detached on tray exit before the form is closed; the session-ended
                // handler may have removed the icon already.
                if (sysTrayMenu.trayIcon != null)
                    sysTrayMenu.trayIcon.Visible = false;
            }
        }

        private static void BringMainFormToFront(string screenName, bool hide = false)
        {
            try
            {
                // The window state is reset first so a minimized window comes back to normal size
                // before it is shown.
                MainForm.WindowState = FormWindowState.Normal;
                if (!hide)
                {
                    MainForm.Show();
                    MainForm.Activate();
                }
                // An empty screenName leaves the current page as is; the update handlers pass
                // "application-settings" or "firmware-update".
                if (!String.IsNullOrEmpty(screenName))
                {
                    MainForm.GoTo(screenName);
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void UpdateMonitor_OnDisplayAppUpdateScreen()
        {
            try
            {
                ShowMainForm("application-settings");
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void UpdateMonitor_OnDisplayFirmwareUpdateScreen(DeviceID deviceId)
        {
            try
            {
                // The selected device key is saved before the firmware page is requested.
                Settings.Default.SelectedDeviceId = deviceId.Key;
                Settings.Default.Save();

                ShowMainForm("firmware-update");
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void SysTrayMenu_OnOpen()
        {
            try
            {
                ShowMainForm();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void SysTrayMenu_OnExit()
        {
            try
            {
                if (IsGUIAvailable)
                {
                    // The FormClosing handler is detached first, so this close does not run the
                    // shutdown branch that hides the tray icon.
                    MainForm.FormClosing -= MainForm_FormClosing;
                    MainForm.Visible = false;
                    MainForm.Close();
                    MainForm.Dispose();
                }

                // The cleanup callback stops both monitors, stops any firmware update still in
                // progress and disables all softphones.
                SingleInstanceApplication.Exit(() =>
                {
                    updateMonitor.Stop();
                    devicesTracker.Stop();

                    if (FwuDeviceId.HasValue)
                    {
                        try
                        {
                            // A failure to stop the update is logged, and the id is cleared in
                            // either case so the update is no longer marked as running.
                            deviceDataProvider.StopFirmwareUpdate(FwuDeviceId);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex);
                        }
                        finally
                        {
                            FwuDeviceId = null;
                        }
                    }

                    softphonesList.DisableAll(true);                    
                });
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void Default_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these three setting names are acted on; other changes are ignored.
            if (e.PropertyName == "UpdatesCheckInterval")
            {
                updateMonitor.SetIntervalAndRestart(Settings.Default.UpdatesCheckInterval, false);
            }
            else if(e.PropertyName == "UpdateServerUrl")
            {
                // The URL is trimmed of surrounding spaces; a null setting stays null.
                UpdateChecker.UpdateServerUrl = Settings.Default.UpdateServerUrl?.Trim();
            }
            else if(e.PropertyName == "ApplicationLanguage")
            {
                string uiCultureName = Settings.Default.ApplicationLanguage;
                // Applies only to the thread that raised the change, like the startup assignment
                // of the UI culture.
                Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(uiCultureName);
            }
        }
    }
}
