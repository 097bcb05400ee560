/*
 * Two shared enums: the states of a file download, and the Windows versions the tool
 * distinguishes, with Unknown as the default zero value.
 */
using Microsoft.Win32;

namespace SetupTool
{
    public enum FileDownloadState
    {
        Downloading,
        Cancelled,
        Done,
        Failed
    }

    public enum WinVersion
    {
        Unknown,
        Win7,
        Win8,
        Win81,
        Win10
    }
}
