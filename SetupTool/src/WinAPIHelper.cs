/*
 * Wraps user32 window and menu functions through P/Invoke, brings a window found by its caption to
 * the front, and maps the reported Windows version to a WinVersion value. The window and menu
 * imports are plain extern declarations. FindAndShowWindow chains several calls on one handle to
 * show, restore, activate and focus the window.
 */
using NLog;
using System;
using System.Runtime.InteropServices;

namespace SetupTool
{
    public static class WinAPIHelper
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern IntPtr SetFocus(HandleRef hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string className, string windowTitle);

        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, string lpNewItem);

        [DllImport("user32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool InsertMenu(IntPtr hMenu, int uPosition, int uFlags, int uIDNewItem, string lpNewItem);

        [DllImport("user32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool DrawMenuBar(IntPtr hWnd);

        /// <summary>
        /// The SC_RESTORE command is sent as the wParam of a WM_SYSCOMMAND message.
        /// </summary>
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_RESTORE = 0xF120;
        const int SW_SHOW = 5; //shows the window in its current size and position.
        const int SW_RESTORE = 9; //activates and displays the window. restores the window if minimized or maximized

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public static void FindAndShowWindow(string formCaption)
        {
            // A null class name matches by title alone. If no window matches, the handle is
            // IntPtr.Zero and each following call receives it.
            var hForm = FindWindow(null, formCaption);

            ShowWindowAsync(hForm, SW_SHOW); //shows the window
            ShowWindowAsync(hForm, SW_RESTORE); //restores the window size and position from before it was minimized
            SendMessage(hForm, WM_SYSCOMMAND, (IntPtr)SC_RESTORE, IntPtr.Zero); //restores the window if it is minimized/iconified
            SetForegroundWindow(hForm); //brings window to the foreground
            SetFocus(new HandleRef(null, hForm));
        }


        /// <summary>
        /// Maps 6.1 to Win7, 6.2 to Win8, 6.3 to Win81 and any major version 10 to Win10. Every
        /// other version gives Unknown, for example 6.0.
        /// </summary>
        public static WinVersion GetWinVersion()
        {
            OperatingSystem osInfo = Environment.OSVersion;

            switch (osInfo.Version.Major)
            {
                case 6:
                    switch (osInfo.Version.Minor)
                    {
                        case 1:
                            return WinVersion.Win7;
                        case 2:
                            return WinVersion.Win8;
                        case 3:
                            return WinVersion.Win81;
                        default:
                            return WinVersion.Unknown;
                    }
                case 10:
                    return WinVersion.Win10;
                default:
                    return WinVersion.Unknown;
            }
        }
    }
}
