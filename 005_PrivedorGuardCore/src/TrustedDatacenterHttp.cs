/*
 * Builds an HttpClient for the datacenter URL that accepts a server certificate only for HTTPS
 * requests to that URL's exact authority, and only when DatacenterTrust.Validate approves it
 * against the configured root.
 */
using Privedor.Guard.Transport;

namespace Privedor.Guard.Core;

public static class TrustedDatacenterHttp
{
    public static HttpClient Create(DatacenterOptions options)
    {
        var uri = DatacenterTrust.RequireUri(options.Url);
        DatacenterTrust.CheckRoot(options.TrustedCaCertificate);
        var root = options.TrustedCaCertificate;
        // Redirects and proxies are turned off, so requests go straight to that host.
        HttpClient client = new(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            ServerCertificateCustomValidationCallback = (request, cert, chain, errors) => request.RequestUri?.Scheme == "https" && string.Equals(request.RequestUri.Authority, uri.Authority, StringComparison.OrdinalIgnoreCase) && DatacenterTrust.Validate(root, cert, errors)
        });
        client.Timeout = TimeSpan.FromSeconds(15);
        return client;
    }
}
