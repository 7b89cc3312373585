/*
 * Builds the generic host for the proxy. Kestrel serves plain HTTP on port 80 and TLS on port 443
 * over HTTP/1.1, HTTP/2 and HTTP/3. Request handling comes from Startup, and logging is switched
 * off. The certificate for each TLS handshake is chosen by its SNI name, which must already be in
 * YarpService.allHost before CertificateService is asked for a certificate.
 */
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Hosting;
using GalroBex;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System.Buffers.Text;
using Microsoft.Extensions.Logging;

namespace GalroBex.Services.Yarp
{
    public class YarpHostingService
    {
        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.ConfigureKestrel(serverOptions =>
                    {
                        // ListenAnyIP binds every interface, IPv4 and IPv6.
                        serverOptions.ListenAnyIP(80);

                        serverOptions.ListenAnyIP(443, listenOptions =>
                        {
                            listenOptions.Protocols = HttpProtocols.Http1AndHttp2AndHttp3;
                            listenOptions.UseHttps(httpsOptions =>
                            {
                                // Runs on each handshake with the SNI host name. A client that
                                // sends no SNI, or names a host not in allHost, gets null, which
                                // leaves Kestrel with no certificate to present. The allHost check
                                // keeps unknown names away from the disk lookup.
                                httpsOptions.ServerCertificateSelector = (context, domainName) =>
                                {
                                    Guid ug;
                                    if (!string.IsNullOrEmpty(domainName) && YarpService.allHost.TryGetValue(domainName, out ug))
                                    {
                                        X509Certificate2 cert;
                                        cert = CertificateService.GetCertificate(domainName);
                                        if (cert != null)
                                        {
                                            return cert;
                                        }
                                    }

                                    return null;
                                };
                            });
                        });
                    });

                    webBuilder
                         .UseStartup<Startup>()
                         .ConfigureLogging(logging =>
                         {
                             // ClearProviders removes all logging providers. The filters then set
                             // the default category and the ASP.NET Core and Kestrel categories to
                             // None.
                             logging.ClearProviders();
                             logging.AddFilter("Default", LogLevel.None);
                             logging.AddFilter("Microsoft.AspNetCore", LogLevel.None);
                             logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.None);
                             logging.AddFilter("Microsoft.AspNetCore.Server.Kestrel", LogLevel.None);
                         });
                });
    }
}
