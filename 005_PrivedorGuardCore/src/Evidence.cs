namespace Privedor.Guard.Core;

/// <summary>
/// One observation raised by a collector; Computer and EventId are set by event-log sources.
/// </summary>
public sealed record SecurityEvidence(
    Guid Id,
    DateTimeOffset Timestamp,
    string Collector,
    string Category,
    string Protocol,
    string SourceIp,
    string? Username,
    string? Computer,
    int? EventId,
    EvidenceSeverity Severity,
    string Summary,
    IReadOnlyDictionary<string, string> Attributes);

/// <summary>
/// The decision taken on one piece of evidence, with how it was enforced.
/// </summary>
public sealed record GuardEvent(
    SecurityEvidence Evidence,
    GuardDecision Decision,
    int Score,
    string Reason,
    string Enforcement,
    AggressorDetails? Aggressor = null,
    bool PostBlockObservation = false,
    DateTimeOffset? ActiveBlockSince = null);
