/*
 * Puts an icon in the notification area with Open and Exit menu items, and passes user actions on
 * through the OnOpen and OnExit events. Double-clicking the icon and choosing Open both raise
 * OnOpen. The tooltip shows the assembly title, and the icon is taken from the executing
 * assembly's file.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using NLog;
using System.Drawing;

namespace SetupTool
{
    public class SysTrayMenu
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public NotifyIcon trayIcon;
        private ToolStripMenuItem exitMenuItem;

        public SysTrayMenu()
        {
            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Open", null, OpenItem_Click);
            exitMenuItem = new ToolStripMenuItem("Exit", null, ExitItem_Click);
            trayMenu.Items.Add(exitMenuItem);
            // This name remains the tooltip if the assembly has no title attribute or reading it
            // throws one of the caught exceptions.
            string prgName = Assembly.GetEntryAssembly().GetName().Name;
            try
            {
                // The ?? keeps the entry assembly name when the title attribute is absent.
                prgName = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? prgName;
            }
            catch (ArgumentNullException e)
            {
                logger.Error(e);
            }
            catch (AmbiguousMatchException e)
            {
                logger.Error(e);
            }

            trayIcon = new NotifyIcon
            {
                Text = prgName,
                Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location),
                ContextMenuStrip = trayMenu,
                Visible = true
            };
            trayIcon.DoubleClick += delegate (object sender, EventArgs e) { OnOpen?.Invoke(); };
        }

        public event Action OnOpen;
        public event Action OnExit;

        /// <summary>
        /// Lets the owner block Exit from the menu and enable it again later; the null checks
        /// return quietly.
        /// </summary>
        public void DisableExitButton()
        {
            if (exitMenuItem is null)
                return;
            exitMenuItem.Enabled = false;
        }

        public void EnableExitButton()
        {
            if (exitMenuItem is null)
                return;
            exitMenuItem.Enabled = true;
        }

        private void OpenItem_Click(object sender, EventArgs e)
        {
            OnOpen?.Invoke();
        }

        private void ExitItem_Click(object sender, EventArgs e)
        {
            // The icon is hidden before OnExit runs, so it does not stay in the tray while the
            // handlers shut down.
            trayIcon.Visible = false;
            OnExit?.Invoke();
        }
    }
}
