/*
 * Pins HTTPS traffic to a Datacenter server to one imported root CA certificate. ConfigureLegacy
 * checks the base address and the root, then sets a request to refuse redirects and proxies and to
 * pass each server certificate to Validate. VerifyEnrollment relies on ConfigureLegacy when it
 * posts an enrollment code. Validate rebuilds the chain against only the supplied root, so the
 * system trust store does not decide the outcome.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Privedor.Guard.Transport;
public static class DatacenterTrust
{
    public static void VerifyEnrollment(string address, string rootBase64, string code)
    {
        // The code must be non-blank and at most 512 characters, checked before any network call.
        if (string.IsNullOrWhiteSpace(code) || code.Length>512)
            throw new InvalidOperationException("Import a current package or enter an enrollment code.");
        // The relative path resolves under the base address, which RequireUri limits to the root
        // path.
        var req=(HttpWebRequest)WebRequest.Create(new Uri(RequireUri(address),"api/v1/agents/verify-enrollment"));
        ConfigureLegacy(req,address,rootBase64);
        req.Timeout=15000; req.ReadWriteTimeout=15000; req.Method="POST"; req.ContentType="application/x-www-form-urlencoded";
        var data=Encoding.UTF8.GetBytes("code="+Uri.EscapeDataString(code));
        req.ContentLength=data.Length;
        using(var stream=req.GetRequestStream()) stream.Write(data,0,data.Length);
        // A status other than 200 OK that comes back without an exception still counts as
        // rejection.
        using(var response=(HttpWebResponse)req.GetResponse())
            if(response.StatusCode!=HttpStatusCode.OK) throw new InvalidOperationException("Datacenter did not accept verification.");
    }
    public static Uri RequireUri(string address)
    {
        if(!Uri.TryCreate(address,UriKind.Absolute,out var uri)||uri.Scheme!="https"||!string.IsNullOrEmpty(uri.UserInfo)||uri.AbsolutePath!="/"||!string.IsNullOrEmpty(uri.Query)||!string.IsNullOrEmpty(uri.Fragment)) throw new InvalidOperationException("Datacenter requires an HTTPS hostname and port, without a path, credentials or query.");
        return uri;
    }
    /// <summary>
    /// Returns the hex form of the SHA-256 digest over the decoded certificate bytes: 64 uppercase
    /// characters with the dashes removed.
    /// </summary>
    public static string Fingerprint(string certificateBase64){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Convert.FromBase64String(certificateBase64))).Replace("-","");}
    public static void CheckRoot(string rootBase64)
    {
        using(var ca=new X509Certificate2(Convert.FromBase64String(rootBase64)))
        {
            var basic=ca.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault();
            // The root must be a CA by basic constraints, carry no private key, be within its
            // validity period now, and be self-issued.
            if(basic==null||!basic.CertificateAuthority||ca.HasPrivateKey||DateTime.UtcNow<ca.NotBefore.ToUniversalTime()||DateTime.UtcNow>=ca.NotAfter.ToUniversalTime())
                throw new InvalidOperationException("Import a valid public Datacenter CA certificate, never a private key.");
            if(ca.Subject!=ca.Issuer) throw new InvalidOperationException("The trust certificate must be the Datacenter root CA.");
        }
    }
    public static bool Validate(string rootBase64,X509Certificate certificate,SslPolicyErrors errors)
    {
        try
        {
            // Untrusted-root errors are not checked here because the chain below is rebuilt
            // against the custom root. A missing certificate or a host name mismatch fails at
            // once.
            if(certificate==null||string.IsNullOrWhiteSpace(rootBase64)||(errors&(SslPolicyErrors.RemoteCertificateNotAvailable|SslPolicyErrors.RemoteCertificateNameMismatch))!=0) return false;
            CheckRoot(rootBase64);
            using(var ca=new X509Certificate2(Convert.FromBase64String(rootBase64)))
            using(var remote=new X509Certificate2(certificate))
            using(var chain=new X509Chain())
            {
                chain.ChainPolicy.RevocationMode=X509RevocationMode.NoCheck;
                // Requires the server-authentication extended key usage, with no revocation
                // lookups and no downloading of intermediates.
                chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
                chain.ChainPolicy.TrustMode=X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(ca);
                chain.ChainPolicy.DisableCertificateDownloads=true;
                // Two or more elements means the server certificate is not the root itself, and
                // the last element must match the imported root byte for byte. Any exception, such
                // as one from a malformed root, makes validation fail.
                return chain.Build(remote)&&chain.ChainElements.Count>1&&chain.ChainElements[chain.ChainElements.Count-1].Certificate.RawData.SequenceEqual(ca.RawData);
            }
        }
        catch{return false;}
    }
    public static void ConfigureLegacy(HttpWebRequest request,string address,string rootBase64)
    {
        var expected=RequireUri(address); CheckRoot(rootBase64);
        // The request must use the same scheme and host and port as the configured address, so the
        // pinned callback is only attached to requests for that server.
        if(request.RequestUri.Scheme!="https"||request.RequestUri.Authority!=expected.Authority) throw new InvalidOperationException("Request does not target the trusted Datacenter.");
        request.AllowAutoRedirect=false; request.Proxy=null; request.ServerCertificateValidationCallback=(sender,cert,chain,errors)=>Validate(rootBase64,cert,errors);
    }
}
