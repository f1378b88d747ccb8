using System.Security.Cryptography;
using System.Text.Json;

namespace Privedor.Guard.Datacenter;

/// <summary>
/// Configuration for Datacenter update checks (same semantics as Guard standalone <c>config.json</c> "Update" section).
/// </summary>
public sealed class DatacenterUpdateOptions
{
    /// <summary>
    /// Property names mirror the standalone "Update" section, so keys must stay identical for
    /// shared configs to bind.
    /// </summary>
    public bool CheckForUpdates { get; set; } = true;
    /// <summary>NotifyOnly or DownloadAndInstall.</summary>
    public string Mode { get; set; } = "NotifyOnly";
    /// <summary>stable or beta.</summary>
    public string Channel { get; set; } = "beta";
    /// <summary>
    /// With the default, the manifest is polled twice a day when checks are enabled.
    /// </summary>
    public int CheckIntervalHours { get; set; } = 12;
    public string ManifestUrl { get; set; } = "https://www.privedor.com/guard/update.json";
}
