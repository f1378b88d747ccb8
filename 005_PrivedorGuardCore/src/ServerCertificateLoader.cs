/*
 * Loads the server TLS certificate from one of two sources, chosen by the Mode option after
 * trimming and ignoring case: a PFX file on disk or, on Windows only, a certificate store searched
 * by thumbprint. Each path either returns a certificate or throws, so callers never get null.
 */
using System.Security.Cryptography.X509Certificates;

namespace Privedor.Guard.Core;

public static class ServerCertificateLoader
{
    public static X509Certificate2 Load(ServerTlsOptions options)
    {
        // A null Mode counts as None, which matches neither branch and ends in the exception at
        // the bottom.
        var mode = (options.Mode ?? "None").Trim();
        if (mode.Equals("Pfx", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(options.Path)) throw new InvalidOperationException("TLS PFX path is empty.");
            var path = Environment.ExpandEnvironmentVariables(options.Path);
            if (!File.Exists(path)) throw new FileNotFoundException("TLS PFX was not found.", path);
            // On Windows the private key goes into the machine key set; elsewhere it is held
            // ephemerally in memory.
            return new X509Certificate2(path, options.Password, OperatingSystem.IsWindows() ? X509KeyStorageFlags.MachineKeySet : X509KeyStorageFlags.EphemeralKeySet);
        }
        if (mode.Equals("Store", StringComparison.OrdinalIgnoreCase))
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Certificate-store TLS mode is available on Windows only.");
            if (string.IsNullOrWhiteSpace(options.Thumbprint)) throw new InvalidOperationException("TLS certificate thumbprint is empty.");
            // Unrecognised store names or locations fall back to My and LocalMachine instead of
            // failing.
            var storeName = Enum.TryParse<StoreName>(options.StoreName, true, out var parsedStore) ? parsedStore : StoreName.My;
            var storeLocation = Enum.TryParse<StoreLocation>(options.StoreLocation, true, out var parsedLocation) ? parsedLocation : StoreLocation.LocalMachine;
            using var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            // Spaces are removed from both thumbprints and case is ignored, so "ab cd" matches
            // "ABCD".
            var thumb = options.Thumbprint.Replace(" ", "").ToUpperInvariant();
            var cert = store.Certificates.FirstOrDefault(x => (x.Thumbprint ?? "").Replace(" ", "").Equals(thumb, StringComparison.OrdinalIgnoreCase));
            if (cert is null) throw new InvalidOperationException("TLS certificate thumbprint was not found in the configured Windows certificate store.");
            if (!cert.HasPrivateKey) throw new InvalidOperationException("TLS certificate does not have an accessible private key.");
            return cert;
        }
        throw new InvalidOperationException("TLS mode must be Pfx or Store when HTTPS is enabled.");
    }
}
