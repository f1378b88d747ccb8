/*
 * Tests the Datacenter trust checks, server certificate loading and firewall description
 * formatting. `Make` mints throwaway ECDSA P-256 certificates, either self-signed or chained to
 * the shared `Root`, so chain pinning, root import and enrollment checks run against known
 * certificates. The tests assert either acceptance or a fragment of an `InvalidOperationException`
 * message. Only the pfx loader touches the disk, through a temporary directory.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Privedor.Guard.Core;
using Privedor.Guard.Transport;

namespace Privedor.Guard.Tests.Core;

public class TransportTests
{
    /// <summary>
    /// Captured once, so every certificate's validity is measured from the same instant.
    /// </summary>
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// When `ca` is true the certificate gets CA basic constraints plus cert-sign and CRL-sign
    /// usage. When false it gets non-CA constraints and the given EKU, and when null it gets the
    /// EKU but no basic constraints. The default EKU is the standard server-authentication OID.
    /// Issued certificates end one day earlier than requested, so with defaults the root runs to
    /// +30 days and its children to +29, staying inside the issuer's validity.
    /// </summary>
    static X509Certificate2 Make(string subject, X509Certificate2? issuer = null, bool? ca = true, string eku = "1.3.6.1.5.5.7.3.1", int fromDays = -1, int toDays = 30)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        if (ca is bool isCa) request.CertificateExtensions.Add(new X509BasicConstraintsExtension(isCa, false, 0, true));
        if (ca != true) request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(eku) }, false));
        if (ca == true) request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        return issuer is null
            ? request.CreateSelfSigned(Now.AddDays(fromDays), Now.AddDays(toDays))
            : request.Create(issuer, Now.AddDays(fromDays), Now.AddDays(toDays - 1), RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(key);
    }

    static readonly X509Certificate2 Root = Make("CN=Test Datacenter Root");
    /// <summary>
    /// Base64 DER is the form the trust helpers take for the imported root.
    /// </summary>
    static readonly string RootB64 = Convert.ToBase64String(Root.RawData);

    [Theory]
    [InlineData("root", null)]
    [InlineData("leaf", "valid public Datacenter CA")]
    [InlineData("no-constraints", "valid public Datacenter CA")]
    [InlineData("expired", "valid public Datacenter CA")]
    [InlineData("with-private-key", "valid public Datacenter CA")]
    [InlineData("intermediate", "must be the Datacenter root CA")]
    public void CheckRoot_accepts_only_a_current_public_root_ca(string kind, string? error)
    {
        // The intermediate is a valid CA signed by `Root`, so it passes every test except being a
        // root. The PKCS#12 export carries the private key and must be refused.
        var bytes = kind switch
        {
            "root" => Root.RawData,
            "leaf" => Make("CN=Leaf", ca: false).RawData,
            "no-constraints" => Make("CN=Plain", ca: null).RawData,
            "expired" => Make("CN=Old", fromDays: -60, toDays: -1).RawData,
            "with-private-key" => Root.Export(X509ContentType.Pkcs12),
            _ => new CertificateRequest("CN=Intermediate", ECDsa.Create(), HashAlgorithmName.SHA256) { CertificateExtensions = { new X509BasicConstraintsExtension(true, false, 0, true) } }
                .Create(Root, Now.AddDays(-1), Now.AddDays(10), [1, 2, 3]).RawData
        };
        var ex = Record.Exception(() => DatacenterTrust.CheckRoot(Convert.ToBase64String(bytes)));
        if (error is null) Assert.Null(ex);
        else Assert.Contains(error, Assert.IsType<InvalidOperationException>(ex).Message);
    }

    [Theory]
    [InlineData("leaf", SslPolicyErrors.RemoteCertificateChainErrors, true)]
    [InlineData("leaf", SslPolicyErrors.RemoteCertificateNameMismatch, false)]
    [InlineData("client-leaf", SslPolicyErrors.None, false)]   // issued for client authentication only
    [InlineData("foreign-leaf", SslPolicyErrors.None, false)]  // issued by another root
    [InlineData("root", SslPolicyErrors.None, false)]          // the root itself is not a server certificate
    public void Validate_pins_the_imported_root(string kind, SslPolicyErrors errors, bool valid)
    {
        var presented = kind switch
        {
            "leaf" => Make("CN=dc.test", Root, false),
            "client-leaf" => Make("CN=dc.test", Root, false, "1.3.6.1.5.5.7.3.2"),
            "foreign-leaf" => Make("CN=dc.test", Make("CN=Test Datacenter Root"), false),
            _ => Root
        };
        Assert.Equal(valid, DatacenterTrust.Validate(RootB64, presented, errors));
    }

    [Theory]
    [InlineData("https://dc.test:8443", true)]
    [InlineData("http://dc.test:8443", false)]
    [InlineData("https://dc.test/api", false)]
    [InlineData("https://user:pw@dc.test/", false)]
    [InlineData("https://dc.test/?x=1", false)]
    [InlineData("https://dc.test/#top", false)]
    [InlineData("dc.test:8443", false)]
    [InlineData("", false)]
    public void RequireUri_accepts_only_a_bare_https_origin(string address, bool ok)
    {
        var ex = Record.Exception(() => DatacenterTrust.RequireUri(address));
        Assert.Equal(ok, ex is null);
        if (!ok) Assert.IsType<InvalidOperationException>(ex);
        // Creating the HTTP client applies the same address rule, failing exactly when
        // `RequireUri` fails.
        Assert.Equal(ok, Record.Exception(() => TrustedDatacenterHttp.Create(new DatacenterOptions { Url = address, TrustedCaCertificate = RootB64 }).Dispose()) is null);
    }

    [Theory]
    [InlineData("https://127.0.0.1:1", "root", "", "enrollment code")]
    [InlineData("https://127.0.0.1:1/path", "root", "ABC-123", "HTTPS hostname and port")]
    [InlineData("https://127.0.0.1:1", "leaf", "ABC-123", "valid public Datacenter CA")]
    public void VerifyEnrollment_refuses_before_sending(string address, string root, string code, string error)
    {
        var rootB64 = root == "root" ? RootB64 : Convert.ToBase64String(Make("CN=Leaf", ca: false).RawData);
        var ex = Assert.Throws<InvalidOperationException>(() => DatacenterTrust.VerifyEnrollment(address, rootB64, code));
        Assert.Contains(error, ex.Message);
    }

    [Fact]
    public void Fingerprint_is_the_uppercase_sha256_of_the_der_bytes() =>
        Assert.Equal(Root.GetCertHashString(HashAlgorithmName.SHA256), DatacenterTrust.Fingerprint(RootB64));

    [Fact]
    public void ServerCertificateLoader_loads_a_pfx_with_its_key()
    {
        var dir = Directory.CreateTempSubdirectory("tls-").FullName;
        try
        {
            var leaf = Make("CN=guard.test", Root, false);
            File.WriteAllBytes(Path.Combine(dir, "server.pfx"), leaf.Export(X509ContentType.Pkcs12, "pw"));
            // The path below uses `%GUARD_CORE_TEST_TLS%`, so loading proves environment variables
            // are expanded, and the spaced lowercase mode proves trimming and case-insensitivity.
            Environment.SetEnvironmentVariable("GUARD_CORE_TEST_TLS", dir);

            using var loaded = ServerCertificateLoader.Load(new ServerTlsOptions { Mode = " pfx ", Path = "%GUARD_CORE_TEST_TLS%/server.pfx", Password = "pw" });

            Assert.Equal((leaf.Thumbprint, true), (loaded.Thumbprint, loaded.HasPrivateKey));
            Assert.ThrowsAny<CryptographicException>(() => ServerCertificateLoader.Load(new ServerTlsOptions { Mode = "Pfx", Path = Path.Combine(dir, "server.pfx"), Password = "wrong" }));
            Assert.Throws<FileNotFoundException>(() => ServerCertificateLoader.Load(new ServerTlsOptions { Mode = "Pfx", Path = Path.Combine(dir, "missing.pfx") }));
            // A blank path and a null mode are configuration errors, and Store mode is refused on
            // non-Windows platforms.
            Assert.Throws<InvalidOperationException>(() => ServerCertificateLoader.Load(new ServerTlsOptions { Mode = "Pfx", Path = " " }));
            Assert.Throws<InvalidOperationException>(() => ServerCertificateLoader.Load(new ServerTlsOptions { Mode = null! }));
            if (!OperatingSystem.IsWindows())
                Assert.Throws<PlatformNotSupportedException>(() => ServerCertificateLoader.Load(new ServerTlsOptions { Mode = "Store", Thumbprint = "AB" }));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void FirewallDescription_Build_lays_out_bounded_fields()
    {
        // The local 04:04:05 at +01:00 prints as 03:04:05 UTC. In the reason, the pipe and both
        // quotes each become a space, turning `5 failures|"x"` into `5 failures  x  `.
        var at = new DateTimeOffset(2025, 1, 2, 4, 4, 5, TimeSpan.FromHours(1));
        Assert.Equal("Privedor Guard | Scheduled unblock UTC: 2025-01-02 03:04:05 (Guard must be running) | Reason: 5 failures  x  | Source: web-log | Username: bob | HTTP message: GET /.env",
            FirewallDescription.Build("5 failures|\"x\"", "web-log", "HTTPS", "bob", "GET /.env", at));
        // A blank username is omitted, and the HTTP message appears only for the HTTPS channel.
        Assert.Equal("Privedor Guard | Permanent: manual unblock required | Reason: r | Source: ssh",
            FirewallDescription.Build("r", "ssh", "SSH", " ", "ignored for non-HTTP", null));
        // The 200-character username is cut to 97 characters plus `...`, for 100 in total.
        Assert.EndsWith(" | Username: " + new string('u', 97) + "...", FirewallDescription.Build("r", "c", "ftp", new string('u', 200), "m", null));
    }

    [Theory]
    [InlineData(128, "Guard Until 2025-01-02 03:04:05 Reason: 5 failures Username: bob HTTP: GET /.env")]
    [InlineData(60, "Guard Until 2025-01-02 03:04:05 Reason: 5 failures Userna...")]
    [InlineData(-1, "Guard Expiry unknown Reason: unknown")]
    public void FirewallDescription_Compact_keeps_expiry_reason_user_and_request(int maximum, string expected)
    {
        var full = FirewallDescription.Build("5 failures", "web-log", "HTTPS", "bob", "GET /.env", new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero));
        Assert.Equal(expected, maximum < 0 ? FirewallDescription.Compact("free text", 128) : FirewallDescription.Compact(full, maximum));
    }
}
