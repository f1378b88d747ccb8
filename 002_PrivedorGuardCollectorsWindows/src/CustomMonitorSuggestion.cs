/*
 * Immutable records hold a suggested custom monitor (three optional regexes, category, message),
 * IP addresses it found with roles and flags, and whether a test matched.
 */
namespace Privedor.Guard.Collectors.Windows;

public sealed record CustomMonitorTestResult(
    bool Matched,
    string? SourceIp,
    string? Username,
    string? Message);

public sealed record CustomMonitorIpCandidate(
    string IpAddress,
    bool IsPrivate,
    string Role,
    bool Recommended);

public sealed record CustomMonitorSuggestion(
    string? MatchRegex,
    string? SourceIpRegex,
    string? UsernameRegex,
    string Category,
    string Message,
    IReadOnlyList<CustomMonitorIpCandidate> IpCandidates,
    string? RecommendedSourceIp)
{
    /// <summary>
    /// Chains to the primary constructor with an empty candidate list and null recommended IP, so
    /// IpCandidates is not null.
    /// </summary>
    public CustomMonitorSuggestion(string? matchRegex, string? sourceIpRegex, string? usernameRegex, string category, string message)
        : this(matchRegex, sourceIpRegex, usernameRegex, category, message, [], null) { }
}
