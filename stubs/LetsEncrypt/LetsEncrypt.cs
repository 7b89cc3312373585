// Stand-in for the outside LetsEncrypt library that the agent's Startup names. It holds only the
// members Startup uses; BuildCertificate issues a self-signed certificate of its own for the host
// instead of ordering one from an ACME server.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace LetsEncrypt
{
    public static class Extensions
    {
        public static string serverId;
    }

    public class Challenge
    {
        public string KeyAuthz { get; set; }
    }

    public class OrderInfo
    {
        public string Order { get; set; }
        public Challenge Challenge { get; set; }
        public string HostName { get; set; }
    }

    public class CertificateRequestService
    {
        /// <summary>
        /// Challenge token to the order waiting for it.
        /// </summary>
        public static ConcurrentDictionary<string, OrderInfo> _values = new();
    }

    public class CertificateBuilderService
    {
        /// <summary>
        /// Writes a certificate and its key for hostName to certcache/cert.pem_&lt;host&gt;.pem.
        /// </summary>
        public Task BuildCertificate(string order, string hostName)
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={hostName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var subjectAlternativeName = new SubjectAlternativeNameBuilder();
            subjectAlternativeName.AddDnsName(hostName);
            request.CertificateExtensions.Add(subjectAlternativeName.Build());

            using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90));
            Directory.CreateDirectory("certcache");
            File.WriteAllText(Path.Combine("certcache", $"cert.pem_{hostName}.pem"), certificate.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem() + "\n");
            return Task.CompletedTask;
        }
    }
}
