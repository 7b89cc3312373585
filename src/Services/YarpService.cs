/*
 * Holds the proxy's shared state as static concurrent dictionaries keyed by host name and keeps
 * them in step with domain configurations received as JSON. Adding a configuration turns it into
 * YARP route and cluster entries through DomainService. It then records the host-to-relay mapping,
 * access rules, HTTPS redirect flag and trusted-page marker, and checks that a certificate exists
 * or requests one. Removing clears the same entries for one host. After each change UpdateAsync
 * sends a request to the local HTTP listener. The TLS certificate selector and the renewal loop
 * read these dictionaries.
 */
using GalroBex.Models.YarpModel;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using GalroBex.Services.Yarp;
using Newtonsoft.Json.Linq;
using Yarp.ReverseProxy.Configuration;
using System.Linq;
using System.IO;
using System;
using System.Web;
using System.Net.WebSockets;
using System.Net.Http.Json;

namespace GalroBex.Services
{
    public class YarpService
    {
        /// <summary>
        /// Maps each host name to its relay GUID and also gates the certificate selector, so a host
        /// gets TLS only once it is listed here. TryAdd keeps the first GUID for a host, and later
        /// configs leave it unchanged until RemoveDomainConfigurationAsync clears the host.
        /// </summary>
        public static ConcurrentDictionary<string, Guid> allHost = new ConcurrentDictionary<string, Guid>();
        /// <summary>
        /// Keyed by the domain config Id and filled by DomainService.Convert.
        /// </summary>
        public static ConcurrentDictionary<string, DomainConfiguration> domainConfigurations = new ConcurrentDictionary<string, DomainConfiguration>();
        public static ConcurrentDictionary<string, BasicAuthenticationModel> basicAuthentications = new ConcurrentDictionary<string, BasicAuthenticationModel>();
        public static ConcurrentDictionary<string, bool> redirectHttpsDomains = new ConcurrentDictionary<string, bool>();
        public static ConcurrentDictionary<string, IPRestrictionModel> ipRestrictions = new ConcurrentDictionary<string, IPRestrictionModel>();
        /// <summary>
        /// Only the presence of a key matters; every value this class stores is an empty string.
        /// </summary>
        public static ConcurrentDictionary<string, string> isShowTrustedPage = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Maps each host to its domain id and certificate expiry. TaskService reads this daily and
        /// renews certificates that are within 11 days of expiry.
        /// </summary>
        public static ConcurrentDictionary<string, Tuple<long, DateTime>> _hostCerts = new ConcurrentDictionary<string, Tuple<long, DateTime>>();

        public static ConcurrentDictionary<string, int> requestForIpCount = new ConcurrentDictionary<string, int>();
        public static string _serverId = "";
        public static string? _ip = "";
        private HttpClient httpClient = new HttpClient();

        public YarpService()
        {

        }

        /// <summary>
        /// Bulk form of AddDomainConfigurationAsync for a JSON array of configs. The first
        /// UpdateAsync runs before the per-host state is filled, so the final UpdateAsync comes
        /// after the full state is in place. Unlike the single-config path, a config that is not
        /// for a free user does not remove an existing trusted-page marker. Hosts containing
        /// shortdomain.example or jalvolor.example are also left out of certificate creation.
        /// </summary>
        public async Task AddDomainConfigurationByDicAsync(string domainConfigs)
        {
            try
            {
                // A JSON null gives a null list, which makes Convert throw. The outer catch then
                // ends the whole method without any message.
                List<DomainConfigModel>? domainConfigModels = JsonConvert.DeserializeObject<List<DomainConfigModel>>(domainConfigs);
                GalroBex.Services.Yarp.DomainService.Convert(domainConfigModels);
                await UpdateAsync();
                foreach (var domain in domainConfigModels)
                {
                    foreach (var host in domain.Domains)
                    {
                        allHost.TryAdd(host, domain.UserRelayGuidId);
                    }
                }
                foreach (var item in domainConfigModels)
                {
                    SetIpRestrictions(item);
                    SetBasicAuthentications(item);
                    // Hosts containing either string skip the certificate check but still get the
                    // per-host state below.
                    var domains = item.Domains.Where(x => !x.Contains("shortdomain.example") && !x.Contains("jalvolor.example")).ToList();
                    if (domains.Any())
                    {
                        try
                        {
                            bool needToCreateCert = false;

                            // Only the file of the first remaining host is checked, yet
                            // CreateCertificateAsync receives the whole filtered list.
                            var fileName = Path.Combine("certcache", $"zerossl_{domains.FirstOrDefault()}" + ".pem");

                            if (File.Exists(fileName))
                            {
                                using var certificate = X509Certificate2.CreateFromPemFile(fileName, null);

                                if (certificate != null)
                                {
                                    DateTime exDate;
                                    // The expiry string is in local time, so it is compared
                                    // directly with DateTime.Now. A string that does not parse
                                    // counts as needing a new certificate.
                                    if (DateTime.TryParse(certificate.GetExpirationDateString(), out exDate))
                                    {
                                        // Uses a ten-day margin. A certificate expiring 9 days
                                        // from now is replaced, while one expiring in 12 days is
                                        // kept.
                                        if (exDate < DateTime.Now.AddDays(10))
                                        {
                                            needToCreateCert = true;
                                        }
                                    }
                                    else
                                    {
                                        needToCreateCert = true;
                                    }
                                }
                                else
                                {
                                    needToCreateCert = true;
                                }
                            }
                            else
                            {
                                needToCreateCert = true;
                            }
                            if (needToCreateCert)
                            {
                                // DomainId.Value throws when the id is null. The catch below
                                // handles that and skips only this config's certificate step.
                                await ZeroSslService.CreateCertificateAsync(domains, item.DomainId.Value, needUpdate: null);
                            }
                        }
                        catch (Exception ep)
                        {

                        }
                    }
                    foreach (var host in item.Domains)
                    {
                        if (item.IsFreeUser)
                        {
                            isShowTrustedPage.AddOrUpdate(host, string.Empty, (key, existingVal) =>
                            {
                                return string.Empty;
                            });
                        }
                        redirectHttpsDomains.AddOrUpdate(host, item.IsHttps, (key, existingVal) =>
                        {
                            return item.IsHttps;
                        });
                        // A certificate supplied with the config counts only if it has more than
                        // ten days left. Its file is then fetched if absent, and its expiry is
                        // recorded for the renewal loop, which uses an 11-day margin.
                        if (item.DomainCertificate != null && item.DomainCertificate.ExpireDate > DateTime.Now.AddDays(10))
                        {
                            var fileName = Path.Combine("certcache", $"zerossl_{host}" + ".pem");

                            if (!File.Exists(fileName))
                            {
                                GalroBex.Services.Yarp.ZeroSslService.DownloadCertificate(item.DomainCertificate.Id, host, item.DomainId.Value);
                            }

                            var tuple = Tuple.Create<long, DateTime>(item.DomainId.Value, item.DomainCertificate.ExpireDate);
                            _hostCerts.AddOrUpdate(host, tuple, (key, existingVal) =>
                            {
                                return tuple;
                            });
                        }

                        allHost.TryAdd(host, item.UserRelayGuidId);
                    }
                }

                await UpdateAsync();
            }
            catch (Exception ep)
            {

            }
        }

        /// <summary>
        /// Adds or replaces one config from a JSON object. The order is: routes and UpdateAsync,
        /// then access rules, then allHost, then the certificate check, then per-host flags and
        /// certificate expiry, and a final UpdateAsync. Here no hosts are filtered out of
        /// certificate creation. A config that is not for a free user removes the trusted-page
        /// marker, so sending the config again can switch it off.
        /// </summary>
        public static async Task AddDomainConfigurationAsync(string domainConfig)
        {
            try
            {
                // A JSON null model is caught step by step inside Convert and the Set methods. It
                // finally ends the method at the Domains loop, after the first UpdateAsync has
                // already been sent.
                DomainConfigModel domainConfigModel = JsonConvert.DeserializeObject<DomainConfigModel>(domainConfig);

                var list = new List<DomainConfigModel>
                {
                    domainConfigModel
                };

                GalroBex.Services.Yarp.DomainService.Convert(list);

                await UpdateAsync();

                SetIpRestrictions(domainConfigModel);

                SetBasicAuthentications(domainConfigModel);

                foreach (var host in domainConfigModel.Domains)
                {
                    allHost.TryAdd(host, domainConfigModel.UserRelayGuidId);
                }

                var domains = domainConfigModel.Domains.ToList();

                if (domains.Any())
                {
                    try
                    {
                        bool needToCreateCert = false;

                        // As in the bulk path, only the first host's file decides whether
                        // CreateCertificateAsync runs for all hosts of the config.
                        var fileName = Path.Combine("certcache", $"zerossl_{domains.FirstOrDefault()}" + ".pem");

                        if (File.Exists(fileName))
                        {
                            using var certificate = X509Certificate2.CreateFromPemFile(fileName, null);

                            if (certificate != null)
                            {
                                DateTime exDate;
                                if (DateTime.TryParse(certificate.GetExpirationDateString(), out exDate))
                                {
                                    if (exDate < DateTime.Now.AddDays(10))
                                    {
                                        needToCreateCert = true;
                                    }
                                }
                                else
                                {
                                    needToCreateCert = true;
                                }
                            }
                            else
                            {
                                needToCreateCert = true;
                            }
                        }
                        else
                        {
                            needToCreateCert = true;
                        }

                        if (needToCreateCert)
                        {
                            await ZeroSslService.CreateCertificateAsync(domains, domainConfigModel.DomainId.Value, needUpdate: null);
                        }
                    }
                    catch (Exception ep)
                    {

                    }
                }
                foreach (var host in domainConfigModel.Domains)
                {
                    if (domainConfigModel.IsFreeUser)
                    {
                        isShowTrustedPage.AddOrUpdate(host, string.Empty, (key, existingVal) =>
                        {
                            return string.Empty;
                        });
                    }
                    else
                    {
                        isShowTrustedPage.TryRemove(host, out var os);
                    }

                    redirectHttpsDomains.AddOrUpdate(host, domainConfigModel.IsHttps, (key, existingVal) =>
                    {
                        return domainConfigModel.IsHttps;
                    });
                    if (domainConfigModel.DomainCertificate != null && domainConfigModel.DomainCertificate.ExpireDate > DateTime.Now.AddDays(10))
                    {
                        var fileName = Path.Combine("certcache", $"zerossl_{host}" + ".pem");

                        if (!File.Exists(fileName))
                        {
                            GalroBex.Services.Yarp.ZeroSslService.DownloadCertificate(domainConfigModel.DomainCertificate.Id, host, domainConfigModel.DomainId.Value);
                        }

                        var tuple = Tuple.Create<long, DateTime>(domainConfigModel.DomainId.Value, domainConfigModel.DomainCertificate.ExpireDate);
                        _hostCerts.AddOrUpdate(host, tuple, (key, existingVal) =>
                        {
                            return tuple;
                        });
                    }

                    // Every host was already added above, so this TryAdd leaves the existing entry
                    // unchanged.
                    allHost.TryAdd(host, domainConfigModel.UserRelayGuidId);
                }

                await UpdateAsync();
            }
            catch (Exception ep)
            {

            }
        }



        /// <summary>
        /// Clears one host from each per-host dictionary, and removes the route and cluster entry
        /// by config id. Other hosts of the same config keep their entries, and
        /// CertificateService's certificate cache is not changed. Missing keys are ignored, since
        /// TryRemove simply returns false.
        /// </summary>
        public static async Task RemoveDomainConfigurationAsync(string id, string domain)
        {
            try
            {
                DomainConfiguration config;
                domainConfigurations.TryRemove(id, out config);

                Guid rg;
                allHost.TryRemove(domain, out rg);

                Tuple<long, DateTime> cert;
                _hostCerts.TryRemove(domain, out cert);

                bool os;
                redirectHttpsDomains.TryRemove(domain, out os);

                BasicAuthenticationModel ba;
                basicAuthentications.TryRemove(domain, out ba);

                IPRestrictionModel ip;
                ipRestrictions.TryRemove(domain, out ip);

                string st;
                isShowTrustedPage.TryRemove(domain, out st);

                await YarpService.UpdateAsync();
            }
            catch (Exception ep)
            {

            }
        }

        /// <summary>
        /// One shared HttpClient is reused for every UpdateAsync call.
        /// </summary>
        static HttpClient client = new HttpClient();
        private static async Task UpdateAsync()
        {
            try
            {
                await client.GetAsync("http://127.0.0.1/UVKIKjvoBUiqS7YAiBF5wgOc5SGtTeAEiQg1UrUANTLg");
            }
            catch (Exception ep)
            {

            }
        }

        /// <summary>
        /// For each host, stores the config's username and password when BasicAuthentication is on,
        /// and removes any stored pair when it is off. Each call leaves the hosts matching this
        /// config, and all hosts share the same credentials. A null Domains list throws and is
        /// swallowed.
        /// </summary>
        public static void SetBasicAuthentications(DomainConfigModel domainConfigModel)
        {
            try
            {
                foreach (var host in domainConfigModel.Domains)
                {
                    if(domainConfigModel.BasicAuthentication)
                    {
                        var model = new BasicAuthenticationModel {
                            Username = domainConfigModel.BasicAuthenticationUsername,
                            Password = domainConfigModel.BasicAuthenticationPassword
                        };

                        basicAuthentications.AddOrUpdate(host, model , (key, existingVal) =>
                        {
                           return model;
                        });
                    }
                    else
                    {
                        BasicAuthenticationModel os;
                        basicAuthentications.TryRemove(host, out os);
                    }
                }
            }
            catch (Exception ep)
            {


            }
        }

        /// <summary>
        /// Builds one list of networks from the config's address strings and stores it with the
        /// allow flag for every host of the config. A null or empty address list removes the hosts'
        /// restrictions instead. All hosts share the same list instance, and if no entry parses, an
        /// empty list is still stored.
        /// </summary>
        public static void SetIpRestrictions(DomainConfigModel domainConfigModel)
        {
            try
            {
                if (domainConfigModel.IPAddress != null && domainConfigModel.IPAddress.Count > 0)
                {
                    var ips = new List<System.Net.IPNetwork2>();
                    foreach (var ipn in domainConfigModel.IPAddress)
                    {
                        // An entry that does not parse is skipped; the others still apply.
                        if (ipn.Contains('/'))
                        {
                            if (System.Net.IPNetwork2.TryParse(ipn, out var network)) ips.Add(network);
                        }
                        else
                        {
                            // A single address: /32 for IPv4, /128 for IPv6.
                            if (System.Net.IPNetwork2.TryParse(ipn + (ipn.Contains(':') ? "/128" : "/32"), out var network)) ips.Add(network);
                        }
                    }

                    foreach (var host in domainConfigModel.Domains)
                    {
                        var model = new IPRestrictionModel
                        {
                            IPAddresses = ips,
                            IsAllowIpRestriction = domainConfigModel.IsAllowIpRestriction
                        };

                        ipRestrictions.AddOrUpdate(host, model, (key, existingVal) =>
                        {
                            return model;
                        });
                    }
                }
                else
                {
                    foreach (var host in domainConfigModel.Domains)
                    {
                        IPRestrictionModel ir;
                        ipRestrictions.TryRemove(host, out ir);
                    }
                }
            }
            catch (Exception ep)
            {


            }
        }
    }
}
