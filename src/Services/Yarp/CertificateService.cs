/*
 * Supplies the TLS server certificate for each host name and keeps every loaded certificate in a
 * process-wide dictionary. On a cache miss it reads a PEM file from the certcache folder, trying
 * the zerossl_ name first and then the cert.pem_ name. It re-imports the certificate through PFX
 * bytes and caches the result. If both attempts fail, it returns null.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace GalroBex.Services.Yarp
{
    public class CertificateService
    {
        /// <summary>
        /// Keyed by the exact host string passed to GetCertificate; entries are added or replaced
        /// in this class but never removed.
        /// </summary>
        public static ConcurrentDictionary<string, X509Certificate2> _certificates = new ConcurrentDictionary<string, X509Certificate2>();

        public static X509Certificate2? GetCertificate(string domain)
        {
            try
            {
                X509Certificate2 cert;
                // A hit skips all file access. A domain whose files fail to load is never cached,
                // so each later handshake for it reads the disk again.
                if (_certificates.TryGetValue(domain, out cert))
                {
                    return cert;
                }
                try
                {
                    // Passing null as the key path makes the private key load from the same PEM
                    // file as the certificate.
                    using var certificate = X509Certificate2.CreateFromPemFile(Path.Combine("certcache", $"zerossl_{domain}" + ".pem"), null);
                    // Exporting to PFX and importing again gives a certificate whose key sits in a
                    // persisted machine key store. The PEM-loaded instance is only temporary and
                    // is disposed by the using declaration.
                    var handshakeCert = new X509Certificate2(certificate.Export(X509ContentType.Pfx), (string?)null,
                   X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

                    _certificates.AddOrUpdate(domain, handshakeCert, (key, existingVal) =>
                    {
                        return handshakeCert;
                    });

                    return handshakeCert;
                }
                catch (Exception)
                {
                    // Reached on any exception from the first attempt, including a missing file.
                    // An exception here falls through to the outer catch, which returns null.
                    using var certificate = X509Certificate2.CreateFromPemFile(Path.Combine("certcache", $"cert.pem_{domain}" + ".pem"), null);
                    var handshakeCert = new X509Certificate2(certificate.Export(X509ContentType.Pfx), (string?)null,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

                    _certificates.AddOrUpdate(domain, handshakeCert, (key, existingVal) =>
                    {
                        return handshakeCert;
                    });

                    return handshakeCert;
                }
            }
            catch (Exception)
            { 
                return null;
            }
        }
    }
}
