using DeviceDataProvider;

namespace SetupTool.Softphones
{
    /// <summary>
    /// Defines the USB device interface type used to communicate
    /// with the softphone library
    /// </summary>
    public enum USBInterfaceType
    {
        /// <summary>
        /// Numbers follow declaration order; adding a member first renumbers both.
        /// </summary>
        HSAPI,
        HIDAPI
    }
}
