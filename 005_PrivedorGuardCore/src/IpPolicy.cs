using System.Net;
using System.Net.Sockets;

namespace Privedor.Guard.Core;

/// <summary>
/// Address normalization and matching against allow-list entries (single addresses or CIDR ranges).
/// </summary>
public static class IpPolicy
{
    /// <summary>
    /// Trims the text and returns the canonical form of a valid address, IPv4-mapped IPv6 folded to
    /// IPv4; anything else comes back trimmed.
    /// </summary>
    public static string Normalize(string? ip)
    {
        var text = (ip ?? string.Empty).Trim();
        return TryParse(text, out var address) ? address.ToString() : text;
    }

    public static bool IsValid(string? ip) => TryParse((ip ?? string.Empty).Trim(), out _);

    public static bool IsAllowed(string? ip, IEnumerable<string>? entries)
    {
        if (!TryParse((ip ?? string.Empty).Trim(), out var address)) return false;
        foreach (var raw in entries ?? Array.Empty<string>())
        {
            var entry = (raw ?? string.Empty).Trim();
            var slash = entry.IndexOf('/');
            if (slash < 0)
            {
                if (TryParse(entry, out var single) && single.Equals(address)) return true;
                continue;
            }
            if (TryParse(entry[..slash], out var network) && int.TryParse(entry[(slash + 1)..], out var prefix) && InRange(address, network, prefix))
                return true;
        }
        return false;
    }

    public static bool IsPrivate(string? ip)
    {
        if (!TryParse((ip ?? string.Empty).Trim(), out var address)) return false;
        if (IPAddress.IsLoopback(address)) return true;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal;
        var b = address.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
    }

    static bool InRange(IPAddress address, IPAddress network, int prefix)
    {
        var a = address.GetAddressBytes();
        var n = network.GetAddressBytes();
        if (a.Length != n.Length || prefix < 0 || prefix > a.Length * 8) return false;
        for (var i = 0; i < a.Length && prefix > 0; i++, prefix -= 8)
        {
            var mask = prefix >= 8 ? 0xFF : (byte)(0xFF << (8 - prefix));
            if ((a[i] & mask) != (n[i] & mask)) return false;
        }
        return true;
    }

    // IPAddress.TryParse also takes shorthand such as "10" or "10.1"; only four-part IPv4 text or
    // IPv6 text counts as an address here.
    static bool TryParse(string text, out IPAddress address)
    {
        if (!IPAddress.TryParse(text, out address!) || (!text.Contains(':') && text.Count(c => c == '.') != 3))
            return false;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return true;
    }
}
