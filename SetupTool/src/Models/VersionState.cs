/*
 * Outcome of a version check: unknown, up to date, newer version available, or not found.
 */
using Newtonsoft.Json;

namespace SetupTool.Models
{
    public enum VersionState
    {
        Unknown,
        UpToDate,
        NewVersionAvailable,
        NotFound
    }
}
