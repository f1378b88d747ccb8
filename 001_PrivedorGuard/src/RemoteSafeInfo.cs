/*
 * Immutable summary of one IP address's successful logins, though its Protocols and Usernames
 * lists remain mutable and compare by reference.
 */
using System.Text.Json;
using System.Collections.Concurrent;

namespace Privedor.Guard;

public sealed record RemoteSafeInfo(
    string IpAddress,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    int SuccessfulLogins,
    int DistinctDays,
    List<string> Protocols,
    List<string> Usernames,
    string? Source = null,
    string? Reason = null);
