using Privedor.Guard.Core;

namespace Privedor.Guard.Datacenter.Contracts;

/// <summary>
/// What an agent reports on each heartbeat; the admin endpoints for the agent show it.
/// </summary>
public sealed record HeartbeatRequest(
    Guid AgentId,
    string? GuardVersion = null,
    int AppliedPolicyRevision = 0,
    List<RemoteCollectorInfo>? Collectors = null,
    List<RemoteBlockInfo>? Blocks = null,
    List<RemoteSafeInfo>? LearnedSafe = null,
    List<GuardEvent>? Events = null);

public sealed record LicenseCheckoutRequest(string AgentId, string? HostName = null);
public sealed record LicenseReleaseRequest(string AgentId, string LeaseId);

/// <summary>
/// The answer of the central licence server as the Datacenter passes it on: a refusal carries the
/// server's status code and error text.
/// </summary>
public sealed record LicenseProxyResult(bool Success, int StatusCode, string Message, string? LeaseId = null, DateTimeOffset? ExpiresAt = null, string? LicenseKey = null);
