using System;
using System.Text.Json.Serialization;

namespace Privedor.Guard.Datacenter;

/// <summary>
/// Positional record compared by value. Country and CountryCode default to null and must stay last,
/// since optional parameters cannot precede required ones; reordering any parameter shifts
/// constructor argument positions for callers.
/// </summary>
public sealed record RemoteBlockInfo(
    /// <summary>Represents the IP Address of the blocked remote</summary>
    string IpAddress,
    /// <summary>The time of the block creation</summary>
    DateTimeOffset CreatedAt,
    /// <summary>If present, the time of block expiry</summary>
    DateTimeOffset? ExpiresAt,
    /// <summary>The reason for the block</summary>
    string Reason,
    /// <summary>False if the block is temporary. If true, the block cannot expire.</summary>
    bool Permanent,
    /// <summary>The number of offenses by this remote</summary>
    int OccurrenceNumber,
    /// <summary> If present, the country of the remote</summary>
    string? Country = null,
    /// <summary> If present, the country code of the remote</summary>
    string? CountryCode = null
);
