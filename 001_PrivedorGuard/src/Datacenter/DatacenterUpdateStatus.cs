namespace Privedor.Guard.Datacenter;

/// <summary>
/// Result of a remote Privedor Datacenter update check.
/// </summary>
public sealed record DatacenterUpdateStatus(
    string CurrentVersion,
    string? LatestVersion,
    bool UpdateAvailable,
    string Message,
    DateTimeOffset? LastCheckedAt);
