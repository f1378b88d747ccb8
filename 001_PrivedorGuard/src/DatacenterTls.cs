using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Privedor.Guard.Datacenter;

/// <summary>
/// The Datacenter's own root CA (created once in the data directory; its public part is also kept
/// as <c>datacenter-root-ca.pem</c> for clients) and the server certificate it issues for the host
/// name, localhost and the advertised names. <see cref="Fingerprint"/> is what agents pin.
/// </summary>
public sealed class DatacenterTls
{
    private readonly object _sync = new();
    private readonly X509Certificate2 _root;
    private readonly SortedSet<string> _names = new(StringComparer.OrdinalIgnoreCase);
    private volatile X509Certificate2 _server;

    public DatacenterTls(string dataDirectory, IConfiguration configuration)
    {
        Port = int.TryParse(configuration["Port"], out var port) ? port : 8443;
        Hostname = string.IsNullOrWhiteSpace(configuration["Hostname"]) ? Dns.GetHostName() : configuration["Hostname"]!.Trim();
        var rootPath = Path.Combine(dataDirectory, "datacenter-root-ca.pfx");
        if (!File.Exists(rootPath))
        {
            using var created = CreateRoot();
            var temp = rootPath + ".tmp";
            File.WriteAllBytes(temp, created.Export(X509ContentType.Pkcs12));
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temp, rootPath, false);
        }
        _root = X509CertificateLoader.LoadPkcs12FromFile(rootPath, null, X509KeyStorageFlags.Exportable);
        RootCertificateBase64 = Convert.ToBase64String(_root.RawData);
        Fingerprint = DatacenterTrust.Fingerprint(RootCertificateBase64);
        File.WriteAllText(Path.Combine(dataDirectory, "datacenter-root-ca.pem"), _root.ExportCertificatePem() + "\n");
        _names.Add(Hostname);
        _names.Add("localhost");
        _server = Issue();
    }

    public int Port { get; }
    public string Hostname { get; }
    public string RootCertificateBase64 { get; }
    public string Fingerprint { get; }

    /// <summary>
    /// A certificate within 30 days of its end is replaced at the next handshake.
    /// </summary>
    public X509Certificate2 GetCertificate()
    {
        if (_server.NotAfter.ToUniversalTime() < DateTime.UtcNow.AddDays(30))
            lock (_sync) _server = Issue();
        return _server;
    }

    public void AddAdvertisedNames(AdvertisedConnection connection)
    {
        lock (_sync)
        {
            var added = false;
            foreach (var name in new[] { connection.Hostname, connection.Fqdn }.Where(x => !string.IsNullOrWhiteSpace(x)))
                added |= _names.Add(name.Trim());
            if (added) _server = Issue();
        }
    }

    private static X509Certificate2 CreateRoot()
    {
        using var key = RSA.Create(3072);
        var request = new CertificateRequest("CN=Privedor Guard Datacenter Root CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(10));
    }

    private X509Certificate2 Issue()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + Hostname, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var name in _names)
        {
            if (IPAddress.TryParse(name, out var ip)) san.AddIpAddress(ip);
            else san.AddDnsName(name);
        }
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_root, true, false));
        var notAfter = DateTimeOffset.UtcNow.AddYears(1);
        if (notAfter > _root.NotAfter) notAfter = _root.NotAfter;
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        using var issued = request.Create(_root, DateTimeOffset.UtcNow.AddMinutes(-5), notAfter, serial);
        using var withKey = issued.CopyWithPrivateKey(key);
        // Reloaded from PKCS#12 so the key is usable by the TLS stack on every platform.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }
}
