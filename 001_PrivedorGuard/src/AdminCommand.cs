/*
 * Immutable records carry admin commands and their acknowledgements, shared block- and safe-list
 * entries, and license data; each compares equal when all its fields match.
 */
namespace Privedor.Guard;

public sealed record AdminCommandRequest(string Action, string Value, string? Reason);
public sealed record CommandAck(bool Success, string? Result);

public sealed record SharedBlacklistRequest(string IpAddress, string Reason);
public sealed record SharedSafeListRequest(string IpAddress, string Reason);

public sealed record GuardLicenseSettingsUpdate(string Email, string LicenseKey);
/// <summary>
/// Seats is 3 when the caller omits it.
/// </summary>
public sealed record TrialLicenseRequest(string Email, int Seats = 3);
public sealed record GuardLicenseSettings(string Email = "", string LicenseKey = "");
