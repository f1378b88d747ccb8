using System.Net;

namespace Privedor.Guard.Datacenter;

/// <summary>
/// What the browser-session cookie carries, protected by <see cref="DatacenterSecretProtector"/>.
/// </summary>
public sealed record BrowserAdminSession(string Token, DateTimeOffset ExpiresAt);

/// <summary>
/// How agents reach this Datacenter. The FQDN, when set, is the preferred host of the URL.
/// </summary>
public sealed record AdvertisedConnection(string Hostname, string Fqdn, int Port)
{
    public string PreferredHost => string.IsNullOrWhiteSpace(Fqdn) ? Hostname : Fqdn;
    public string Url => $"https://{(IPAddress.TryParse(PreferredHost, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "[" + PreferredHost + "]" : PreferredHost)}:{Port}/";

    /// <summary>
    /// Trims and lower-cases the names; throws on a name that is not a host name or address, or a
    /// port outside 1–65535.
    /// </summary>
    public AdvertisedConnection Normalize()
    {
        var hostname = (Hostname ?? "").Trim().ToLowerInvariant();
        var fqdn = (Fqdn ?? "").Trim().ToLowerInvariant();
        if (Uri.CheckHostName(hostname) == UriHostNameType.Unknown)
            throw new ArgumentException("Enter a valid host name or IP address.");
        if (fqdn.Length > 0 && Uri.CheckHostName(fqdn) == UriHostNameType.Unknown)
            throw new ArgumentException("Enter a valid fully qualified domain name.");
        if (Port is < 1 or > 65535)
            throw new ArgumentException("The port must be between 1 and 65535.");
        return new AdvertisedConnection(hostname, fqdn, Port);
    }
}

/// <summary>
/// Where the central licence server is and how long a checked-out seat lasts.
/// </summary>
public sealed record LicenseConfiguration(string ApiBaseUrl = "https://www.privedor.example/license", int LeaseMinutes = 30)
{
    public LicenseConfiguration Normalize()
    {
        if (!Uri.TryCreate(ApiBaseUrl?.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != "https" && uri.Scheme != "http"))
            throw new ArgumentException("ApiBaseUrl must be an absolute HTTP(S) URL.");
        if (LeaseMinutes is < 1 or > 10080)
            throw new ArgumentException("LeaseMinutes must be between 1 and 10080.");
        return this with { ApiBaseUrl = uri.ToString().TrimEnd('/') };
    }
}
