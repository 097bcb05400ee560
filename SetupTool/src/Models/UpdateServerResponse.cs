/*
 * Shapes of update server replies: a shared base with state, error text and link, and subtypes
 * adding a version, typed as System.Version or string, or a configuration checksum.
 */
using Newtonsoft.Json;
using System;

namespace SetupTool.Models
{
    public abstract class UpdateServerResponse
    {
        public VersionState State { get; set; }
        public string ErrorMessage { get; set; }
        [JsonProperty("link")]
        public string Link { get; set; }
        /// <summary>
        /// Not read from JSON, so it stays false until code sets it.
        /// </summary>
        [JsonIgnore]
        public bool Removed { get; set; } = false;
    }

    public class UpdateServerVersion : UpdateServerResponse
    {
        [JsonProperty("version")]
        public Version Version { get; set; }
    }

    public class FirmwareUpdateResponse : UpdateServerResponse
    {
        [JsonProperty("version")]
        public string Version { get; set; }
    }

    public class AppicationUpdateResponse : UpdateServerResponse
    {
        [JsonProperty("version")]
        public string Version { get; set; }
    }

    public class ConfigurationUpdateResponse : UpdateServerResponse
    {
        [JsonProperty("checkSum")]
        public string CheckSum { get; set; }
    }
}
