/*
 * Managed layout of the Win32 DEVMODE structure, for passing display settings to native calls.
 * Fields are laid out sequentially with ANSI strings, and the position, orientation and
 * fixed-output fields take the display variant of the native union. Win32 expects dmSize to hold
 * the size of this structure.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SetupTool.Helpers
{
    /// <summary>
    /// Each ByValTStr string below is marshaled as an inline fixed buffer of 32 ANSI characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    struct DevMode
    {
        private const int CCHDEVICENAME = 32;
        private const int CCHFORMNAME = 32;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
        public string dmDeviceName;

        public short dmSpecVersion;

        public short dmDriverVersion;

        public short dmSize;

        public short dmDriverExtra;

        public int dmFields;

        public int dmPositionX;

        public int dmPositionY;

        /// <summary>
        /// ScreenOrientation is an int-backed enum, so it occupies the same four bytes as the
        /// native field.
        /// </summary>
        public ScreenOrientation dmDisplayOrientation;

        public int dmDisplayFixedOutput;

        public short dmColor;

        public short dmDuplex;

        public short dmYResolution;

        public short dmTTOption;

        public short dmCollate;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
        public string dmFormName;

        public short dmLogPixels;

        public int dmBitsPerPel;

        public int dmPelsWidth;

        public int dmPelsHeight;

        public int dmDisplayFlags;

        public int dmDisplayFrequency;

        public int dmICMMethod;

        public int dmICMIntent;

        public int dmMediaType;

        public int dmDitherType;

        public int dmReserved1;

        public int dmReserved2;

        public int dmPanningWidth;

        public int dmPanningHeight;
    }
}
