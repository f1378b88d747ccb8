/*
 * Turns successful Windows logon events (4624) into authentication-success evidence. Only network
 * logons (type 3) and RDP logons (type 10) are kept, and they must have a valid remote IP and a
 * named user that is not anonymous and does not end in "$". A record that fails any check returns
 * null, and the base class drops it.
 */
using System.Globalization;
using Privedor.Guard.Core;

namespace Privedor.Guard.Collectors.Windows;

public sealed class WindowsSuccessfulLogonCollector : WindowsSecurityCollectorBase
{
    public WindowsSuccessfulLogonCollector(GuardOptions options) : base(options) { }
    public override string Id => "windows-successful-logon";
    public override string DisplayName => "Windows / RDP Successful Logon (4624)";
    protected override string Query => "*[System[(EventID=4624)]]";

    protected override SecurityEvidence? CreateEvidence(WindowsEventRecord record)
    {
        record.Data.TryGetValue("IpAddress", out var ip);
        // A missing IP or "-" means there is no remote address to attribute.
        if (string.IsNullOrWhiteSpace(ip) || ip == "-") return null;
        ip = IpPolicy.Normalize(ip);
        if (!IpPolicy.IsValid(ip)) return null;

        record.Data.TryGetValue("TargetUserName", out var user);
        // Names ending in "$" are skipped.
        if (string.IsNullOrWhiteSpace(user) || user == "ANONYMOUS LOGON" || user.EndsWith("$", StringComparison.Ordinal)) return null;

        record.Data.TryGetValue("LogonType", out var logonType);
        if (logonType is not ("3" or "10")) return null; // Network / RDP only
        record.Data.TryGetValue("WorkstationName", out var workstation);
        record.Data.TryGetValue("AuthenticationPackageName", out var pkg);
        // Type "10" maps to "RDP"; the only other type that gets here, "3", maps to "Windows
        // Network".
        var service = logonType == "10" ? "RDP" : "Windows Network";
        // Success carries no severity. Detail keys ignore case, missing fields become empty
        // strings, and the record id is formatted invariantly, for example 12345 becomes "12345".
        return new SecurityEvidence(Guid.NewGuid(), record.Timestamp, Id, "authentication_success",
            service, ip, user, record.Computer, 4624, EvidenceSeverity.None, $"Successful {service} authentication for {user} from {ip}",
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["LogonType"] = logonType ?? "",
                ["Workstation"] = workstation ?? "",
                ["AuthenticationPackage"] = pkg ?? "",
                ["RecordId"] = record.RecordId.ToString(CultureInfo.InvariantCulture)
            });
    }
}
