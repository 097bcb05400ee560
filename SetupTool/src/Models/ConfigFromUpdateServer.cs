using DeviceDataProvider;

namespace SetupTool.Models
{
    /// <summary>
    /// Configuration received from server and it's checksum
    /// </summary>
    public class ConfigFromUpdateServer
    {
        /// <summary>
        /// Id of device for with this configuration is valid
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// Device settings
        /// </summary>
        public DeviceDataProvider.DeviceSettings DeviceSettings { get; set; }

        /// <summary>
        /// Checsum of configuration
        /// </summary>
        public string CheckSum { get; set; }

    }
}
