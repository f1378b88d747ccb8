/*
 * Declares two immutable records with value equality: one gathers an incident's source, timing,
 * attempt counts, decision and observed events, the other holds lookup results for an IP address.
 */
namespace Privedor.Guard.Core;

/// <summary>
/// Only the last two parameters have defaults, so callers may omit them and get zero post-block
/// attempts and a null ActiveBlockSince.
/// </summary>
public sealed record GuardIncident(
    string SourceIp,
    string Collector,
    string Protocol,
    string Username,
    DateTimeOffset FirstSeen,
    DateTimeOffset LastSeen,
    int Attempts,
    GuardDecision Decision,
    int HighestScore,
    string Enforcement,
    string Reason,
    IReadOnlyList<GuardEvent> Observations,
    int PostBlockAttempts = 0,
    DateTimeOffset? ActiveBlockSince = null);

/// <summary>
/// Every parameter after LookedUpAt defaults to null, so a record can be built when a lookup fills
/// in only some fields.
/// </summary>
public sealed record AggressorDetails(
    string IpAddress,
    string? ReverseDns,
    bool ForwardConfirmed,
    DateTimeOffset LookedUpAt,
    string? Error = null,
    string? Country = null,
    string? CountryCode = null,
    string? Region = null,
    string? City = null,
    long? Asn = null,
    string? Organization = null,
    string? Isp = null,
    string? NetworkDomain = null,
    int? AbuseConfidenceScore = null,
    int? TotalReports = null,
    DateTimeOffset? LastReportedAt = null,
    string? UsageType = null,
    bool? IsTor = null);
