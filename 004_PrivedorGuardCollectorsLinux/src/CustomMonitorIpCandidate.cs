/*
 * Holds one IP address with its private flag, role and recommendation flag.
 */
namespace Privedor.Guard.Collectors.Linux;
/// <summary>
/// As a positional record, two candidates with equal fields compare equal.
/// </summary>
public sealed record CustomMonitorIpCandidate(string IpAddress, bool IsPrivate, string Role, bool Recommended);
