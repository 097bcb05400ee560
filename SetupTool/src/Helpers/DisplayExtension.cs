/*
 * Scales a window's minimum size by the primary screen's scaling factor, read as the ratio of the
 * display mode's pixel width to the screen's bounds width, and caps the result to those bounds.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SetupTool.Helpers
{
    internal static class DisplayExtension
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        [DllImport("user32.dll")]
        private static extern bool EnumDisplaySettings(string lpszDeviceName, int iModeNum, ref DevMode lpDevMode);


        public static MinSize GetScaledSize(int originalWidth, int originalHeight)
        {
            //System windows user scaling percentage
            Screen primary = Screen.PrimaryScreen;
            DevMode dm = new DevMode();
            dm.dmSize = (short)Marshal.SizeOf(typeof(DevMode));
            // Mode number -1 asks for the current display settings, and dmSize must hold the
            // struct size before the call.
            EnumDisplaySettings(primary.DeviceName, -1, ref dm);

            // For example a 1920-pixel mode over 1536-wide bounds gives 1.25, so 800x600 becomes
            // 1000x750 before capping.
            decimal scale = Math.Round(
                Decimal.Divide(dm.dmPelsWidth, primary.Bounds.Width),
                2
            );
            logger.Debug("PrimaryScreen scale: {0:n2}", scale);

            // Calculate scaled minimum window size
            int scaledWidth = (int)Math.Ceiling(originalWidth * scale);
            int scaledHeight = (int)Math.Ceiling(originalHeight * scale);

            // Limit size to screen size
            MinSize size = new MinSize();
            size.Width = Math.Min(scaledWidth, primary.Bounds.Width);
            size.Height = Math.Min(scaledHeight, primary.Bounds.Height);
            return size;
        }
    }

    internal class MinSize
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
