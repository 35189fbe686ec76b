/*
 * Pins HTTPS trust to a development certificate when REMOTECONTROL_AGENT_DEV_CERTIFICATE names a
 * file; otherwise it leaves the handler untouched and returns null. The installed callback accepts
 * only localhost requests whose server certificate matches the loaded one by SHA-256 hash and
 * chains to it as the sole root.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace RemoteControl.Agent;

internal static class AgentTls
{
    public static X509Certificate2? Configure(HttpClientHandler handler)
    {
        string? path = Environment.GetEnvironmentVariable("REMOTECONTROL_AGENT_DEV_CERTIFICATE");
        if (string.IsNullOrEmpty(path)) return null;
        X509Certificate2 trusted = X509CertificateLoader.LoadCertificateFromFile(path);
        handler.ServerCertificateCustomValidationCallback = (request, certificate, _, errors) =>
        {
            Uri? uri = request.RequestUri;
            // Rejects non-localhost requests, a missing certificate, name mismatches and any
            // certificate other than the pinned one. Untrusted-root errors are not checked here
            // because the chain is rebuilt below.
            if (uri?.IsLoopback != true || uri.Host != "localhost" || certificate is null ||
                (errors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0 ||
                !CryptographicOperations.FixedTimeEquals(certificate.GetCertHash(HashAlgorithmName.SHA256), trusted.GetCertHash(HashAlgorithmName.SHA256))) return false;
            using X509Chain chain = new();
            // Custom root trust makes the loaded certificate the only anchor, so the system store
            // plays no part.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(trusted);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            // Requires the server-authentication extended key usage.
            chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
            return chain.Build(certificate);
        };
        return trusted;
    }
}
