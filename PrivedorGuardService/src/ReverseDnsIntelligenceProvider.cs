using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Privedor.Guard.Service;

/// <summary>
/// Looks up the reverse DNS name of an address and confirms it forward (the name must resolve back
/// to the same address), each step within ReverseDnsTimeoutSeconds. Nothing is looked up while
/// EnableReverseDns is off; geo, ASN, abuse and Tor fields stay empty. Answers are kept for an
/// hour, so repeated evidence from one source does not wait on DNS again.
/// </summary>
public sealed class ReverseDnsIntelligenceProvider(GuardOptions options) : IIpIntelligenceProvider
{
    private readonly ConcurrentDictionary<string, AggressorDetails> _cache = new(StringComparer.OrdinalIgnoreCase);

    public async Task<AggressorDetails> ResolveAsync(string ipAddress, CancellationToken cancellationToken)
    {
        var ip = IpPolicy.Normalize(ipAddress);
        var now = DateTimeOffset.UtcNow;
        if (!options.EnableReverseDns || !IPAddress.TryParse(ip, out var address))
            return new AggressorDetails(ip, null, false, now);
        if (_cache.TryGetValue(ip, out var cached) && cached.LookedUpAt > now.AddHours(-1))
            return cached;
        AggressorDetails details;
        try
        {
            var timeout = TimeSpan.FromSeconds(Math.Max(1, options.ReverseDnsTimeoutSeconds));
            var name = (await Dns.GetHostEntryAsync(address).WaitAsync(timeout, cancellationToken)).HostName.TrimEnd('.');
            var forward = IPAddress.TryParse(name, out _) ? [] : await Dns.GetHostAddressesAsync(name, cancellationToken).WaitAsync(timeout, cancellationToken);
            details = forward.Length == 0
                ? new AggressorDetails(ip, null, false, now, "No reverse DNS name.")
                : new AggressorDetails(ip, name, forward.Any(x => IpPolicy.Normalize(x.ToString()) == ip), now);
        }
        catch (Exception ex) when (ex is SocketException or TimeoutException)
        {
            details = new AggressorDetails(ip, null, false, now, "Reverse DNS failed: " + ex.Message);
        }
        if (_cache.Count > 10_000) _cache.Clear();
        return _cache[ip] = details;
    }
}
