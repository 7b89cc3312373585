// Part of the server stand-in: the certificate endpoints. It checks the agent's
// .well-known/pki-validation file on this machine and signs certificates with a CA of its own.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace TunnelServer
{
    public static class CertificateAuthority
    {
        private class Order
        {
            public string[] Domains;
            public string VerificationText;
            public string UniqueValue;
            public string Issued;
        }

        private static readonly ConcurrentDictionary<string, Order> orders = new();
        private static readonly RSA caKey = RSA.Create(2048);
        private static readonly X509Certificate2 caCertificate = CreateCa();

        private static X509Certificate2 CreateCa()
        {
            var request = new CertificateRequest("CN=Tunnel Server Stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        }

        public static string CreateOrder(string[] domains)
        {
            string certificateId = Guid.NewGuid().ToString("N");
            var order = new Order
            {
                Domains = domains,
                VerificationText = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                UniqueValue = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) + ".txt"
            };
            orders[certificateId] = order;
            return JsonSerializer.Serialize(new { Item1 = certificateId, Item2 = order.VerificationText, Item3 = order.UniqueValue });
        }

        /// <summary>
        /// Fetches the validation file from the agent's port 80 with each domain as Host; when
        /// every body is the text, the certificate is issued.
        /// </summary>
        public static async Task<bool> VerifyAsync(string certificateId)
        {
            if (!orders.TryGetValue(certificateId, out Order order))
            {
                return false;
            }

            using var client = new HttpClient();
            foreach (string domain in order.Domains)
            {
                var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1/.well-known/pki-validation/{order.UniqueValue}");
                request.Headers.Host = domain;
                try
                {
                    using var response = await client.SendAsync(request);
                    if ((await response.Content.ReadAsStringAsync()).Trim() != order.VerificationText)
                    {
                        return false;
                    }
                }
                catch (HttpRequestException)
                {
                    return false;
                }
            }

            order.Issued = Issue(order.Domains);
            Console.WriteLine($"Certificate {certificateId} issued for {string.Join(",", order.Domains)}");
            return true;
        }

        /// <summary>
        /// An empty body until the certificate is issued.
        /// </summary>
        public static string Download(string certificateId) =>
            orders.TryGetValue(certificateId, out Order order) ? order.Issued ?? string.Empty : string.Empty;

        private static string Issue(string[] domains)
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={domains[0]}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var subjectAlternativeName = new SubjectAlternativeNameBuilder();
            foreach (string domain in domains)
            {
                subjectAlternativeName.AddDnsName(domain);
            }
            request.CertificateExtensions.Add(subjectAlternativeName.Build());

            using X509Certificate2 certificate = request.Create(caCertificate, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90), RandomNumberGenerator.GetBytes(16));
            return JsonSerializer.Serialize(new
            {
                CertificateCrt = certificate.ExportCertificatePem(),
                PrivateKey = key.ExportPkcs8PrivateKeyPem(),
                CaBundleCrt = caCertificate.ExportCertificatePem()
            });
        }
    }
}
