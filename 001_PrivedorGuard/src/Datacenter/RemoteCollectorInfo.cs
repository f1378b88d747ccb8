using System;
using System.Text.Json.Serialization;

namespace Privedor.Guard.Datacenter;

/// <summary>
/// Every parameter must be passed to the constructor. LastEventAt and LastError are nullable, so a
/// collector with no event or error yet passes null.
/// </summary>
public sealed record RemoteCollectorInfo(
    /// <summary>Represents the ID of the collector</summary>
    string Id,
    /// <summary>Represents the display name of the collector</summary>
    string DisplayName,
    /// <summary> is false if the collector is disabled</summary>
    bool Enabled,
    /// <summary>true if the collector is currently running.</summary>
    bool Running,
    /// <summary>The time of the last event, if any; otherwise null.</summary>
    DateTimeOffset? LastEventAt,
    /// <summary>The last error of the collector, if any</summary>
    string? LastError
);
