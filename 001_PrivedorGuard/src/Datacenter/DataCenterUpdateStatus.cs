namespace Privedor.Guard.DataCenter;

/// <summary>
/// Result of a remote Privedor DataCenter update check.
/// </summary>
public sealed record DatacenterUpdateStatus(
    string CurrentVersion,
    string? LatestVersion,
    bool UpdateAvailable,
    string Message,
    DateTimeOffset? LastCheckedAt);
