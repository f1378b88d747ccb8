namespace Privedor.Guard.Core;
/// <summary>
/// OfflineGrace, NoSeatAvailable and Unreachable describe why a license check could not be
/// confirmed, separately from Expired or Invalid.
/// </summary>
public enum LicenseState { Trial, Validated, Licensed, OfflineGrace, NoSeatAvailable, Expired, Invalid, Unreachable }
public enum HttpTraversalDisposition { None, Contextual, HighConfidence }

/// <summary>
/// What the licence service last learned: its state, the text to show and when it was checked.
/// </summary>
public sealed record LicenseSnapshot(LicenseState State, string Message, DateTimeOffset CheckedAt);

public enum GuardNotificationType { BlockCreated }
