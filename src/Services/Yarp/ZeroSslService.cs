/*
 * Obtains TLS certificates for host names through the application server, which handles the
 * certificate order and domain verification. CreateCertificateAsync asks the server to create a
 * certificate and stores its verification text in _verifyValues. It then triggers verification and
 * starts one background download loop per host name. Each loop polls the server until the
 * certificate is ready and loads it with its private key into CertificateService._certificates. It
 * also records the domain id and a date 80 days ahead in YarpService._hostCerts and writes a PEM
 * file under certcache. Failures are swallowed throughout.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GalroBex.Models.YarpModel;

namespace GalroBex.Services.Yarp
{
    public class ZeroSslService
    {
        public async static Task CreateCertificateAsync(List<string> domain, long domainId, bool? needUpdate = null)
        {
            try
            {
                HttpClient httpClient = new HttpClient();
                string domains = string.Join(",", domain);
                HttpResponseMessage response = await httpClient.GetAsync(ApplicationSettings.Default.ServerUrl + "/domainsslverification/CreateCertificateAsync?token=" + SignalRClient.authTokenStatic + "&domainId=" + domainId + "&domains=" + domains);
                string responseString = await response.Content.ReadAsStringAsync();
                (string certificateId, string verificationText,string uniqueValue) = JsonConvert.DeserializeObject<(string, string, string)>(responseString)!;
                // The verification text is stored under its unique value before verification is
                // triggered. A repeated unique value overwrites the older text.
                _verifyValues.AddOrUpdate(uniqueValue,
                    verificationText,
                    (key, existingVal) => {
                        return verificationText;
                    });
                // This only triggers verification and does not check the response. The download
                // loops are what wait for the certificate to become available.
                await VerifyDomainsAsync(certificateId, httpClient);
                foreach (string item in domain)
                {
                    // Downloads start without being awaited and share this HttpClient, so the
                    // method returns as soon as every loop is queued.
                    ZeroSslService.DownloadCertificate(certificateId, item, domainId,httpClient);
                }

            }
            catch
            {
            }
        }
        public static ConcurrentDictionary<string, string> _verifyValues = new ConcurrentDictionary<string, string>();

        private static readonly string _certificatesFolder = "certcache";
        public async static Task VerifyDomainsAsync(string certificateId, HttpClient httpClient)
        {
            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(ApplicationSettings.Default.ServerUrl + "/domainsslverification/VerifyDomainsAsync?certificateId=" + certificateId);
            }
            catch
            {

            }
        }
        /// <summary>
        /// Polls on a thread-pool task. A failure, a non-success status or an empty body costs one
        /// round plus a 6-second wait, so 30 rounds span about 3 minutes before the loop gives up
        /// silently. A certificate that loads stops the loop whether or not the file write
        /// succeeds.
        /// </summary>
        public static void DownloadCertificate(string certificateId, string hostName, long domainId, HttpClient httpClient = null)
        {
            Task.Run(async () =>
            {
                int i = 0;
                while (i < 30)
                {
                    // A client is created on first use when the caller passes none, and is reused
                    // for later rounds.
                    if (httpClient == null)
                    {
                        httpClient = new HttpClient();
                    }
                    try
                    {
                        HttpResponseMessage response = await httpClient.GetAsync(ApplicationSettings.Default.ServerUrl + "/domainsslverification/DownloadCertificate?certificateId=" + certificateId);
                        if (response.IsSuccessStatusCode)
                        {
                            string resposneString = await response.Content.ReadAsStringAsync();
                            if (string.IsNullOrEmpty(resposneString))
                            {
                                await Task.Delay(6000);
                                i++;
                                continue;
                            }
                            DownloadSSlModel model = JsonConvert.DeserializeObject<DownloadSSlModel>(resposneString);
                            string certPath = Path.Combine(_certificatesFolder, $"zerossl_{hostName}.pem");
                            // The certificate and key PEM blocks are joined with a newline.
                            // CreateFromPem takes the certificate from this combined text and the
                            // key from PrivateKey.
                            var pem = model.CertificateCrt + '\n' + model.PrivateKey;
                            var certPem = X509Certificate2.CreateFromPem(pem.AsSpan(), model.PrivateKey.AsSpan());
                            // The certificate is re-imported from PFX bytes with the machine-key
                            // and persist flags, so the private key is persisted in a key store
                            // rather than held as the ephemeral key that CreateFromPem produces.
                            var cert = new X509Certificate2(certPem.Export(X509ContentType.Pfx), (string)null, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                            // Replaces any certificate already held for the host name.
                            CertificateService._certificates.AddOrUpdate(hostName,
        cert,
        (key, existingVal) =>
        {
            return cert; 
        });
                            // Pairs the domain id with a local time 80 days from now, replacing
                            // any entry for the host.
                            Tuple<long, DateTime> data = new Tuple<long, DateTime>(domainId, DateTime.Now.AddDays(80));
                            YarpService._hostCerts.AddOrUpdate(hostName,
                    data,
                    (key, existingVal) =>
                    {
                        return data; 
                    });
                            try
                            {
                                Directory.CreateDirectory(_certificatesFolder);
                                // The file holds the certificate, the private key and the CA
                                // bundle, in that order, separated by newlines.
                                File.WriteAllText(certPath, pem + '\n' + model.CaBundleCrt);
                                break;
                            }
                            catch
                            {
                                
                                break;
                            }


                        }
                    }
                    catch
                    {

                    }
                    await Task.Delay(6000);
                    i++;
                }
            });
        }

        /// <summary>
        /// Rewraps certificate text into a PEM block with 64-character lines. The incoming markers
        /// are removed only when joined to the two-character text backslash-n, as in escaped JSON
        /// text. The BEGIN line is written only when the input starts with it, while the END line
        /// is always written. Example: a 130-character body gives lines of 64, 64 and 2 characters.
        /// </summary>
        public static void WriteFileForSSl(string certPath, string responseString)
        {
            int lineLength = 64;
            var sb = new StringBuilder();
            if (responseString.StartsWith("-----BEGIN CERTIFICATE-----"))
            {
                sb.AppendLine("-----BEGIN CERTIFICATE-----");
                responseString = responseString.Replace("-----BEGIN CERTIFICATE-----\\n", "");
            }
            if (responseString.EndsWith("-----END CERTIFICATE-----"))
            {
                responseString = responseString.Replace("\\n-----END CERTIFICATE-----", "");
            }
            for (int i = 0; i < responseString.Length; i += lineLength)
            {
                if (i + lineLength < responseString.Length)
                {
                    sb.AppendLine(responseString.Substring(i, lineLength));
                }
                else
                {
                    sb.AppendLine(responseString.Substring(i));
                }
            }
            sb.AppendLine("-----END CERTIFICATE-----");
            File.WriteAllText(certPath, sb.ToString());
        }
    }
}
