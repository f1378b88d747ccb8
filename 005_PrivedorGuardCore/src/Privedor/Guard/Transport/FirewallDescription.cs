/*
 * Produces firewall rule descriptions that are limited to printable ASCII and bounded in length.
 * Build writes a full record separated by " | ", holding the expiry, the reason and an optional
 * source, username and HTTP message. Compact parses that layout back into a shorter form for
 * tighter limits, and both pass their text through Safe.
 */
namespace Privedor.Guard.Transport;

using System;
using System.Linq;

/// <summary>Builds a bounded, printable-ASCII firewall rule description.</summary>
public static class FirewallDescription
{
    public static string Safe(string? text, int maximum)
    {
        // Control characters, non-ASCII characters, pipes, quotes and backslashes become spaces,
        // so field text cannot forge a " | " separator. Overlong text is cut to maximum minus 3
        // and "..." is added: with maximum 10, a 12-character string gives 7 + 3 = 10.
        var safe=new string((text??"").Select(c=>c<32||c>126||c=='|'||c=='"'||c=='\\' ? ' ' : c).ToArray());
        return safe.Length>maximum ? safe[..Math.Max(0,maximum-3)]+"..." : safe;
    }

    public static string Compact(string? description,int maximum)
    {
        var parts=(description??"").Split(new[]{" | "},StringSplitOptions.None);
        var expiry=parts.FirstOrDefault(p=>p.StartsWith("Scheduled unblock UTC: "))
                   ?? parts.FirstOrDefault(p=>p.StartsWith("Permanent:")) ?? "Expiry unknown";
        expiry=expiry.Replace("Scheduled unblock UTC: ","Until ").Replace(" (Guard must be running)","")
                     .Replace("Permanent: manual unblock required","Permanent");
        var reason=parts.FirstOrDefault(p=>p.StartsWith("Reason: ")) ?? "Reason: unknown";
        var username=parts.FirstOrDefault(p=>p.StartsWith("Username: "));
        var http=parts.FirstOrDefault(p=>p.StartsWith("HTTP message: "));
        // Field budgets are tighter when maximum is exactly 128; a missing expiry or reason falls
        // back to fixed text.
        var compact="Guard "+expiry+" "+Safe(reason,maximum==128?28:80);
        if(username!=null) compact+=" "+Safe(username,maximum==128?24:48);
        if(http!=null) compact+=" "+Safe(http.Replace("HTTP message: ","HTTP: "),maximum==128?32:80);
        return Safe(compact,maximum);
    }

    public static string Build(string reason, string? collector, string? protocol,
        string? username, string? message, DateTimeOffset? expiresAt)
    {
        var expiryPart=expiresAt.HasValue
            ? "Scheduled unblock UTC: "+expiresAt.Value.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss")+" (Guard must be running)"
            : "Permanent: manual unblock required";
        var description="Privedor Guard | "+expiryPart+" | Reason: "+Safe(reason,240);
        if(!string.IsNullOrWhiteSpace(collector)) description+=" | Source: "+Safe(collector,80);
        if(!string.IsNullOrWhiteSpace(username)) description+=" | Username: "+Safe(username,100);
        // The HTTP message is added only when the protocol contains "http" in any case and the
        // message is not blank.
        if(!string.IsNullOrWhiteSpace(protocol)
            && protocol.IndexOf("http",StringComparison.OrdinalIgnoreCase)>=0
            && !string.IsNullOrWhiteSpace(message)) description+=" | HTTP message: "+Safe(message,300);
        // The assembled text is capped at 950 characters and ends in "..." when it is cut.
        return description.Length>950 ? description[..947]+"..." : description;
    }
}
