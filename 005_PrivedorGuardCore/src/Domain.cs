/*
 * Declares immutable records for address blocks, learned safe addresses, repeat offenders and
 * collector status, compared by value.
 */
using System;
using System.Collections.Generic;

namespace Privedor.Guard.Core;

/// <summary>
/// Omitted trailing arguments give a non-permanent first occurrence with no firewall description.
/// </summary>
public sealed record GuardBlock(
    string IpAddress,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    string Reason,
    string Collector,
    bool Active,
    bool Permanent = false,
    int OccurrenceNumber = 1,
    string? FirewallDescription = null);

/// <summary>
/// Equality compares Protocols and Usernames by list reference, so equal contents in separate lists
/// make entries unequal.
/// </summary>
public sealed record LearnedSafeEntry(
    string IpAddress,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    int SuccessfulLogins,
    int DistinctDays,
    bool Trusted,
    string? Source,
    IReadOnlyList<string> Protocols,
    IReadOnlyList<string> Usernames,
    bool Shared = false);

public sealed record GuardOffender(
    string IpAddress,
    int BlockOccurrences,
    DateTimeOffset FirstBlockedAt,
    DateTimeOffset LastBlockedAt);

public sealed record CollectorStatus(
    string Id,
    string DisplayName,
    bool Enabled,
    bool Running,
    string State,
    DateTimeOffset? LastEventAt,
    string? LastError);
