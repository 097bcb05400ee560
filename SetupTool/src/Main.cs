/*
 * Hosts a Chromium-based web UI in a WinForms window and links it to the host process. The
 * constructor sets the title, starts CEF once per process, and loads a URL built from a base URL,
 * a language and an optional route. It exposes the host object to page script as "host". The
 * public methods push events into the page by calling named JavaScript functions, but only while
 * the page is marked as loaded, a flag kept by the loading-state handler. System-menu commands add
 * developer and test-device controls, and closing the window is routed through the page for
 * confirmation.
 */
using CefSharp;
using CefSharp.WinForms;
using DeviceDataProvider;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using static DeviceDataProvider.DeviceID;

namespace SetupTool
{
    public class Main : Form
    {
        /// <summary>
        /// Created in LoadCEFUI and set back to null by UnloadCEFUI; the loading-state handler
        /// checks for null so late events after unloading are ignored.
        /// </summary>
        private ChromiumWebBrowser browser;

        /// <summary>
        /// Route appended after "#/" in the URL; GoTo replaces it before reloading.
        /// </summary>
        private string screenName;
        private readonly HostInterop hostInterop;
        private readonly string webUIBaseUrl;
        private readonly string cultureName;
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set only by ConfirmedFormClose; it lets Main_FormClosing allow the close instead of
        /// asking the page again.
        /// </summary>
        private bool closeConfirmed = false;
        private readonly Form splash;
        // Indicates whether the whole page is loaded or not
        private Boolean loaded = false;

        /// <summary>
        /// Win32 message sent when a system-menu command is chosen; its WParam carries the id
        /// passed to AppendMenu.
        /// </summary>
        private const int WM_SYSCOMMAND = 0x0112;
        private const int MF_STRING = 0x0000;
        private const int MF_SEPARATOR = 0x0800;

        /// <summary>
        /// Fixed command ids 1 to 3; in test mode, hot-plug ids start at 4 and follow on from
        /// these.
        /// </summary>
        private const int SYSMENU_SHOW_DEV_TOOLS = 1;   // Show Chromium Dev. Tools
        private const int SYSMENU_REFRESH = 2;   // Refresh WebUI
        private const int SYSMENU_CHECK_UPDATES = 3;   // Check for updates
        /// <summary>
        /// Menu ids above this value are smart-release toggles. OnHandleCreated sets it to 3 plus
        /// the test device count, so with two test devices it is 5 and the toggles start at 6.
        /// </summary>
        private int sysMenuSmartReleaseBegin = 0;
        /// <summary>
        /// Maps a smart-release menu id to an index into TestDevices. Only devices reported as
        /// smart-release get an entry.
        /// </summary>
        private readonly Dictionary<int,int> smartReleaseDevices = new Dictionary<int, int>();

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.PictureBox picProgress;
        private System.Windows.Forms.PictureBox picLogo;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel;


        public Main(HostInterop hostInterop, string webUIBaseUrl, string cultureName, string screenName, Form splash)
        {
            this.screenName = screenName;
            this.hostInterop = hostInterop;
            this.webUIBaseUrl = webUIBaseUrl;
            this.cultureName = cultureName;
            this.splash = splash;

            InitializeComponent();

            try
            {
                // A missing AssemblyTitleAttribute yields null through ?., so the designer's
                // "Setup Tool" title stays.
                Text = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? Text;
            }
            catch (ArgumentNullException e)
            {
                logger.Error(e);
            }
            catch (AmbiguousMatchException e)
            {
                logger.Error(e);
            }

            InitializeCEFUI();
        }

        private void InitializeCEFUI()
        {
            // CEF can be initialized only once per process, so a later Main instance skips the
            // settings and goes straight to creating its browser.
            if (Cef.IsInitialized != true)
            {
                var settings = new CefSharp.WinForms.CefSettings();
                settings.BrowserSubprocessPath = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "CefSharp.BrowserSubprocess.exe");

                settings.CefCommandLineArgs.Add("disable-gpu", "1"); 
                settings.CefCommandLineArgs.Add("disable-background-mode", "1");
                settings.CefCommandLineArgs.Add("disable-plugins", "1");
                settings.CefCommandLineArgs.Add("disable-plugins-discovery", "1");
                settings.CefCommandLineArgs.Add("disable-translate", "1");

                // CEF WebAPI has been removed in version 75, those commands will allow web pages (from local files) to communicate with each other
                settings.CefCommandLineArgs.Add("allow-file-access-from-files", "1");
                settings.CefCommandLineArgs.Add("allow-access-from-files", "1");
                settings.CefCommandLineArgs.Add("allow-universal-access-from-files", "1");
                settings.CefCommandLineArgs.Add("renderer-process-limit", "0");
                // https://github.com/cefsharp/CefSharp/issues/3640
                // "error while loading shared libraries: libgobject-2.0.so.0: cannot open shared object file: No such file or directory"
                settings.RootCachePath = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "User Data");
                settings.CefCommandLineArgs.Add("disable-gpu-shader-disk-cache", "1");

                // Requests for embed: URLs are answered by EmbedResourceHandler rather than the
                // network or file system.
                settings.RegisterScheme(new CefCustomScheme
                {
                    SchemeName = "embed",
                    SchemeHandlerFactory = new EmbedResourceHandler()
                });

                settings.DisableGpuAcceleration();
                settings.CachePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "cef-cache");

                // Must complete before LoadCEFUI constructs the ChromiumWebBrowser.
                Cef.Initialize(settings);
            }
            LoadCEFUI();
        }

        /// <summary>
        /// Loads the route's URL and, for two screens, also sends a script. Because Load is
        /// asynchronous and scripts go through ExecuteScriptAsync, they run only if the loaded flag
        /// is still true at this moment; otherwise they are dropped.
        /// </summary>
        public void GoTo(string screenName)
        {
            this.screenName = screenName;
            string webUIUrl = BuildWebUIUrl();
            browser.Load(webUIUrl);

            switch (screenName)
            {
                case "firmware-update":
                    // Refresh the page every time as there is no other way to refresh the page after download and flashing
                    RefreshWebUI();
                    break;
                case "application-settings":
                    RefreshApplicationSettings();
                    break;
            }
        }

        public void RefreshWebUI()
        {
            string script = "document.location.reload();";
            this.ExecuteScriptAsync(script);
        }

        public void RefreshDevices()
        {
            string script = "refreshDevices();";
            this.ExecuteScriptAsync(script);
        }

        public void RefreshDeviceSettings(DeviceDataProvider.DeviceID deviceId)
        {
            // The device key is placed inside double quotes as a JavaScript string literal; key
            // ABC gives refreshDeviceSettings("ABC");. The other device methods build their calls
            // the same way.
            string script = "refreshDeviceSettings(\"" + deviceId.Key + "\");";
            this.ExecuteScriptAsync(script);

        }

        public void RefreshDevicesAndSettings(DeviceDataProvider.DeviceID deviceId)
        {
            string script = "refreshDevicesAndSettings(\"" + deviceId.Key + "\");";
            this.ExecuteScriptAsync(script);

        }

        public void AddDevice(DeviceDataProvider.DeviceID deviceId)
        {
            string script = "addDevice(\"" + deviceId.Key + "\");";
            this.ExecuteScriptAsync(script);
        }

        public void RemoveDevice(DeviceDataProvider.DeviceID deviceId)
        {
            string script = "removeDevice(\"" + deviceId.Key + "\");";
            this.ExecuteScriptAsync(script);
        }

        public void RefreshApplicationSettings()
        {
            string script = "refreshApplicationSettings();";
            this.ExecuteScriptAsync(script);
        }


        /// <summary>
        /// Scripts sent while loaded is false are dropped, not queued. Any exception from the
        /// browser call is logged and not rethrown, so callers never see a failure.
        /// </summary>
        private void ExecuteScriptAsync(string script) {
            try
            {
                if (this.loaded)
                {
                    browser.ExecuteScriptAsync(script);
                    logger.Trace("Pass command to the Web UI: " + script);
                }
            } catch (Exception e)
            {
                logger.Error(e);
            };


        }

        /// <summary>
        /// With base "index.html", culture "de-DE" and screen "firmware-update", the result is
        /// "index.html?lang=de-DE#/firmware-update". A null or empty screen leaves out the hash
        /// part, but the lang query is always added.
        /// </summary>
        private string BuildWebUIUrl()
        {
            string webUIUrl = this.webUIBaseUrl;
            logger.Debug("Detected language: " + this.cultureName);
            webUIUrl = webUIUrl + "?lang=" + cultureName;

            if (!String.IsNullOrEmpty(this.screenName))
                webUIUrl = webUIUrl + "#/" + screenName;
            return webUIUrl;
        }

        private void LoadCEFUI()
        {
            string webUIUrl = BuildWebUIUrl();

            // The browser starts loading the URL as soon as it is created, which is why the
            // loading-state handler is attached in the same method.
            browser = new ChromiumWebBrowser(webUIUrl);
            browser.Dock = DockStyle.Fill;
            this.Controls.Add(this.browser);

            // With legacy binding on, a page request for the "Legacy" objects registers the host
            // object under the name "host". This is the page's only route back into host code.
            browser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
            browser.JavascriptObjectRepository.ResolveObject += (s, e) =>
            {
                if (e.ObjectName == "Legacy")
                {
                    e.ObjectRepository.Register("host", hostInterop);
                }
            };
            browser.LoadingStateChanged += Browser_LoadingStateChanged;
        }

        /// <summary>
        /// CEF raises this on a thread other than the UI thread, so both branches marshal their
        /// work through BeginInvoke. When loading finishes, the flag is set and the logo and
        /// progress screen are hidden. When a new load starts, the flag is cleared so scripts stop
        /// being sent.
        /// </summary>
        private void Browser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            // Events arriving after UnloadCEFUI set browser to null are ignored.
            if (this.browser == null)
                return;
            if (!e.IsLoading)
            {
                // Make sure  the task is run in the UI thread
                this.picProgress.BeginInvoke((Action)(() =>
                {
                    this.loaded = true;
                    this.tableLayoutPanel.Visible = false;
                    this.picProgress.Visible = false;
                    this.picLogo.Visible = false;
                })); ;
            } else
            {
                this.browser.BeginInvoke((Action)(() =>
                {
                    this.loaded = false;
                }));
            }
        }

        private void UnloadCEFUI()
        {
            if (browser != null)
            {
                // Removed from Controls before disposal, and the field is nulled so the loading
                // handler ignores any events that arrive afterwards.
                this.Controls.Remove(this.browser);
                browser.Dispose(); //https://github.com/cefsharp/CefSharp/issues/1755 
                browser = null;
            }
        }

        /// <summary>
        /// Runs each time the window handle is created. smartReleaseDevices is cleared before it is
        /// rebuilt so ids from an earlier pass do not remain.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // The items that WndProc handles: the fixed ones, then in test mode one hot-plug item
            // per test device and one smart-release toggle per smart-release device. The command
            // ids are mapped even where the menu itself cannot be added to.
            var items = new List<KeyValuePair<int, string>>
            {
                new KeyValuePair<int, string>(SYSMENU_SHOW_DEV_TOOLS, "Show developer tools"),
                new KeyValuePair<int, string>(SYSMENU_REFRESH, "Refresh"),
                new KeyValuePair<int, string>(SYSMENU_CHECK_UPDATES, "Check for updates"),
            };
            if (hostInterop.DataProvider is TestDeviceDataProvider dataProvider)
            {
                var testDevices = dataProvider.TestDevices;
                for (int i = 0; i < testDevices.Count; i++)
                {
                    // Ids follow on from the fixed ones: the test device at index 0 gets id 4,
                    // index 1 gets 5, and so on.
                    items.Add(new KeyValuePair<int, string>(SYSMENU_CHECK_UPDATES + i + 1, "Plug/unplug " + testDevices[i].modelNameFP + " " + testDevices[i].DeviceId));
                }
                sysMenuSmartReleaseBegin = SYSMENU_CHECK_UPDATES + testDevices.Count;
                smartReleaseDevices.Clear();
                for (int i = 0; i < testDevices.Count; i++)
                {
                    if (dataProvider.IsSmartRelease(testDevices[i].DeviceId))
                    {
                        // Toggle ids are numbered by how many smart-release devices came before.
                        // With begin 5 and devices 0 and 1 both smart-release, the ids are 6 and
                        // 7, mapped to indexes 0 and 1.
                        int id = sysMenuSmartReleaseBegin + smartReleaseDevices.Count + 1;
                        smartReleaseDevices[id] = i;
                        items.Add(new KeyValuePair<int, string>(id, "Toggle smart release " + testDevices[i].DeviceId));
                    }
                }
            }

            try
            {
                // Passing false returns the window's own system menu so that items can be appended
                // to it.
                IntPtr sysMenu = WinAPIHelper.GetSystemMenu(this.Handle, false);
                WinAPIHelper.AppendMenu(sysMenu, MF_SEPARATOR, 0, string.Empty);
                foreach (var item in items)
                {
                    WinAPIHelper.AppendMenu(sysMenu, MF_STRING, item.Key, item.Value);
                }
            }
            catch (Exception ex)
            {
                // Win32 only: elsewhere there is no system menu to add to.
                logger.Warn(ex, "The system menu items could not be added");
            }
        }
        /// <summary>
        /// The base handler runs first, then WParam is compared with every known id. Hot-plug ids
        /// are worked out from the current TestDevices in the same way as OnHandleCreated, and each
        /// match flips the device between plugged in and unplugged.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            if (m.Msg == WM_SYSCOMMAND)
            {
                if ((int)m.WParam == SYSMENU_SHOW_DEV_TOOLS)
                {
                    this.browser.ShowDevTools();
                }
                if ((int)m.WParam == SYSMENU_REFRESH)
                {
                    this.RefreshWebUI();
                }
                if ((int)m.WParam == SYSMENU_CHECK_UPDATES)
                {
                    Program.CheckForUpdates();
                }
                // Handle the hotplug menu after rebuilding the menu
                if (hostInterop.DataProvider is TestDeviceDataProvider dataProvider)
                {
                    var testDevices = dataProvider.TestDevices;

                    for (int i = 0; i < testDevices.Count; i++)
                    {
                        if ((int)m.WParam == SYSMENU_CHECK_UPDATES + i + 1)
                        {
                            var deviceId = testDevices[i].DeviceId;
                            if (dataProvider.IsDevicePluggedIn(deviceId))
                            {
                                dataProvider.UnplugDevice(deviceId);
                            } else
                            {
                                dataProvider.PlugInDevice(deviceId);
                            }
                        }
                    }
                    

                    // Only ids above the smart-release start are looked up. The toggle is sent
                    // only if that device is plugged in and still reported as smart-release.
                    if ((int)m.WParam >= sysMenuSmartReleaseBegin + 1  && smartReleaseDevices.TryGetValue((int)m.WParam, out int testDevicesIndex))
                    {
                        var deviceId = testDevices[testDevicesIndex].DeviceId;
                        if (dataProvider.IsDevicePluggedIn(deviceId) && dataProvider.IsSmartRelease(deviceId))
                        {
                            dataProvider.ToggleSR(deviceId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The flag must be set before Close, so that Main_FormClosing lets this close through.
        /// </summary>
        public void ConfirmedFormClose() {
            this.closeConfirmed = true;
            this.Close();
            
        }

        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing proceeds only after the page confirmed it through ConfirmedFormClose, on
            // Windows shutdown, or while no page is loaded to confirm it; any other close is
            // cancelled and the page is asked to confirm instead.
            if (this.closeConfirmed || e.CloseReason == CloseReason.WindowsShutDown || !this.loaded)
            {
                // The window is hidden before the browser is disposed, so the user never sees the
                // browser control being removed.
                this.Visible = false;
                UnloadCEFUI();
            }
            else
            {
                // Cancelling keeps the window open; the page then decides whether to call back
                // into ConfirmedFormClose.
                e.Cancel = true;
                this.ExecuteScriptAsync("confirmApplicationClosing();");
            };
        }

        private void Main_Load(object sender, EventArgs e)
        {
            // The splash form passed to the constructor stays visible until this form first loads.
            splash.Visible = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the loading screen. The logo sits in the top half-row, anchored to its bottom,
        /// and the thin progress strip sits in the bottom half-row, anchored to its top, so the two
        /// meet at the centre. Both are hidden once the page has loaded. The method also wires up
        /// the FormClosing and Load handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.picLogo = new System.Windows.Forms.PictureBox();
            this.picProgress = new System.Windows.Forms.PictureBox();
            this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picProgress)).BeginInit();
            this.tableLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // picLogo
            // 
            this.picLogo.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.picLogo.Image = global::SetupTool.Properties.Resources.logo;
            this.picLogo.Location = new System.Drawing.Point(294, 267);
            this.picLogo.Margin = new System.Windows.Forms.Padding(5);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(419, 91);
            this.picLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picLogo.TabIndex = 1;
            this.picLogo.TabStop = false;
            // 
            // picProgress
            // 
            this.picProgress.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.picProgress.Image = global::SetupTool.Properties.Resources.progress;
            this.picProgress.Location = new System.Drawing.Point(298, 368);
            this.picProgress.Margin = new System.Windows.Forms.Padding(5);
            this.picProgress.MaximumSize = new System.Drawing.Size(411, 2);
            this.picProgress.MinimumSize = new System.Drawing.Size(411, 2);
            this.picProgress.Name = "picProgress";
            this.picProgress.Size = new System.Drawing.Size(411, 2);
            this.picProgress.TabIndex = 0;
            this.picProgress.TabStop = false;
            // 
            // tableLayoutPanel
            // 
            this.tableLayoutPanel.ColumnCount = 1;
            this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel.Controls.Add(this.picProgress, 0, 1);
            this.tableLayoutPanel.Controls.Add(this.picLogo, 0, 0);
            this.tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.tableLayoutPanel.Name = "tableLayoutPanel";
            this.tableLayoutPanel.RowCount = 2;
            this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel.Size = new System.Drawing.Size(1008, 726);
            this.tableLayoutPanel.TabIndex = 3;
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(1008, 726);
            this.Controls.Add(this.tableLayoutPanel);
            this.Icon = global::SetupTool.Properties.Resources.favicon;
            this.KeyPreview = true;
            this.Margin = new System.Windows.Forms.Padding(5);
            this.MinimumSize = new System.Drawing.Size(1026, 773);
            this.Name = "Main";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Setup Tool";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
            this.Load += new System.EventHandler(this.Main_Load);
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picProgress)).EndInit();
            this.tableLayoutPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
