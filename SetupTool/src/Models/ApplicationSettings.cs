/*
 * Plain data holders with no behavior: application settings including version, update server,
 * available new app version, check interval, selected device, language and softphones, and
 * per-softphone connection and enable flags.
 */
using System.Collections.Generic;

namespace SetupTool.Models
{
    public class ApplicationSettings
    {
        public string Version { get; set; }
        public string UpdateServerUrl { get; set; }
        public string NewApplicationVersion { get; set; }
        public string NewApplicationVersionUrl { get; set; }
        public string UpdatesCheckInterval { get; set; }
        public string SelectedDeviceId { get; set; }
        public string TargetSoftphone { get; set; }
        public List<Softphone> Softphones { get; set; }
        public string ApplicationLanguage { get; set; }
    }

    public class Softphone
    {
        public string Name { get; set; }
        public bool Connected { get; set; }
        public bool Enabled { get; set; }
        public bool CanBeDisabled { get; set; }
    }
}
