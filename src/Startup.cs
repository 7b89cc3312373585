/*
 * Runs a YARP reverse proxy whose routes and clusters come from the per-domain entries in
 * YarpService.domainConfigurations, and maps helper endpoints beside it. The proxy configuration
 * is read once when services are configured. One mapped endpoint re-reads it into the
 * InMemoryConfigProvider, so domain changes take effect only after that endpoint is hit. Two
 * well-known paths answer ACME and PKI file-validation challenges from static dictionaries filled
 * by the certificate services. Every proxied request then passes through a fixed chain of steps,
 * and each step reads per-host settings from YarpService's static dictionaries.
 */
using LetsEncrypt;

using GalroBex.Enums.Tunnel;
using GalroBex.Middleware;
using GalroBex.Models.YarpModel;
using GalroBex.Services;
using GalroBex.Services.Yarp;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using System.Net;

using Yarp.ReverseProxy.Configuration;
using Yarp.ReverseProxy.Forwarder;

namespace GalroBex
{
    /// <summary>
    /// Holds the proxy setup and the per-request pipeline steps as instance members, so every step
    /// shares the one certificate builder below.
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// A single builder instance, shared by every ACME challenge request this class serves.
        /// </summary>
        private readonly CertificateBuilderService _certificateBuilderService = new();

        public void ConfigureServices(IServiceCollection services)
        {
            // Copies the SignalR client's static token into the LetsEncrypt extensions' serverId;
            // whatever the token holds at this moment is what gets copied.
            LetsEncrypt.Extensions.serverId = SignalRClient.authTokenStatic;

            // Takes a snapshot of routes and clusters at startup; later edits to
            // domainConfigurations reach the proxy only through the reload endpoint mapped in
            // Configure.
            services.AddReverseProxy()
            .LoadFromMemory(GetRoutes(), GetClusters())
            .ConfigureHttpClient((context, httpClient) =>
            {
                // Limits only the time spent opening a connection to a destination, not the whole
                // forwarded request.
                httpClient.ConnectTimeout = TimeSpan.FromSeconds(180);
            }).ConfigureHttpClient((context, handler) =>
            {
                handler.SslOptions = new System.Net.Security.SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => true
                };
            });
        }

        public void Configure(IApplicationBuilder app)
        {
            // Routing must be added before UseEndpoints so that the maps below are matched per
            // request.
            app.UseRouting();

            app.UseEndpoints(endpoints =>
            {
                // Reload endpoint for any HTTP method: it rebuilds routes and clusters from the
                // current domainConfigurations and swaps them into the in-memory provider. If
                // Update throws, the previous configuration stays and the caller still receives an
                // empty 200.
                endpoints.Map("/UVKIKjvoBUiqS7YAiBF5wgOc5SGtTeAEiQg1UrUANTLg", context =>
                {
                    try
                    {
                        // InMemoryConfigProvider is the provider that LoadFromMemory registered in
                        // ConfigureServices, so resolving it here reaches the live proxy
                        // configuration.
                        context.RequestServices.GetRequiredService<InMemoryConfigProvider>()
                            .Update(GetRoutes(), GetClusters());
                    }
                    catch (Exception) { }

                    return Task.CompletedTask;
                });

                // ACME HTTP-01 handler: the catch-all captures the token, so
                // /.well-known/acme-challenge/abc yields token "abc". An unknown token writes
                // nothing and ends as an empty 200.
                endpoints.MapGet("/.well-known/acme-challenge/{*path}", async context =>
                {
                    try
                    {
                        string token = context.Request.RouteValues["path"]?.ToString();
                        if (CertificateRequestService._values.TryGetValue(token, out OrderInfo orderInfo))
                        {
                            // Length counts UTF-16 chars, which equals the byte count only because
                            // an ACME key authorization is ASCII (token, dot, thumbprint).
                            context.Response.ContentLength = orderInfo.Challenge.KeyAuthz.Length;
                            context.Response.ContentType = "application/octet-stream";
                            await context.Response.WriteAsync(orderInfo.Challenge.KeyAuthz, context.RequestAborted);

                            // Runs after the body is written, and the request stays open until
                            // BuildCertificate finishes. Each fetch of a known token starts
                            // another build for the same order.
                            await _certificateBuilderService.BuildCertificate(orderInfo.Order, orderInfo.HostName);
                        }
                    }
                    catch (Exception) { }
                });

                // File-based domain validation: serves the stored content for the token as a
                // plain-text download named after the token. Unknown tokens fall through to an
                // empty response.
                endpoints.MapGet("/.well-known/pki-validation/{*path}", async context =>
                {
                    try
                    {
                        string token = context.Request.RouteValues["path"]?.ToString();
                        if (ZeroSslService._verifyValues.TryGetValue(token, out string validationContent))
                        {
                            // Joining a one-element array returns that element unchanged, so
                            // fileContent equals validationContent and no newline is added.
                            string fileContent = string.Join(Environment.NewLine, new[] { validationContent });

                            // Clears any headers and status set earlier in the request, so
                            // Headers.Add below does not collide with an existing
                            // Content-Disposition.
                            context.Response.Clear();
                            context.Response.ContentLength = fileContent.Length;
                            context.Response.ContentType = "text/plain";
                            context.Response.Headers.Add("Content-Disposition", "attachment; filename=" + token);
                            await context.Response.WriteAsync(fileContent, context.RequestAborted);
                        }
                    }
                    catch (Exception) { }
                });

                // Continue endpoint that the warning page's Visit Site button links to. It sets
                // the skip-warning cookie and redirects to the root of the same scheme and host,
                // so the next request passes PhishingAlert through its cookie check. The original
                // path and query are not kept.
                endpoints.Map("/Q8l4I3kO9nIRuQ6weJ45Z00nrqqYJD6aZA4fU4kkaOB", context =>
                {
                    try
                    {
                        string ip = context.Connection.RemoteIpAddress?.ToString().Replace("::ffff:", "");
                        string host = context.Request.Host.Host;
                        // Default cookie options give a session cookie with path "/", so it covers
                        // every path on this host.
                        context.Response.Cookies.Append("jalvolor-skip-warning", "true");
                        string url = $"{context.Request.Scheme}://{host}";
                        // Redirect without a permanent flag sends a 302.
                        context.Response.Redirect(url);
                    }
                    catch (Exception) { }

                    return Task.CompletedTask;
                });

                // Steps run in the order they are added. Each one either calls next to move on
                // toward forwarding or writes its own response and stops the chain. The try covers
                // only registration, not request handling.
                endpoints.MapReverseProxy(proxyPipeline =>
                {
                    try
                    {
                        // Added first so that it wraps every later step; it inspects the
                        // forwarder's outcome after they all return.
                        proxyPipeline.Use(CheckLocalServerStep); // Check the availability of the local server

                        proxyPipeline.UseMiddleware<RequestTrackingMiddleware>();

                        proxyPipeline.Use(BasicAuthenticationProxyStep); // Perform BasicAuthentication before processing the request

                        proxyPipeline.Use(RedirectHttpsProxyStep); // Check if the host is on the redirect HTTPS list

                        proxyPipeline.Use(IPRestrictionProxyStep); // Check IP allowed

                        // Placed after the auth, redirect and IP checks, so the warning page
                        // appears only to requests those steps let through.
                        proxyPipeline.Use(PhishingAlert); //  Check for phishing attempts

                        // Logging runs after the rejecting steps, so only requests that reach this
                        // point are logged.
                        proxyPipeline.Use(RequestLog); // Log the request

                        // Affinity and load balancing pick the destination last, so requests
                        // rejected earlier never have one chosen.
                        proxyPipeline.UseSessionAffinity();

                        proxyPipeline.UseLoadBalancing();
                    }
                    catch (Exception) { }
                });
            });
        }

        /// <summary>
        /// Projects each configuration entry's RouteConfig. It reads the same entries as
        /// GetClusters, so every route's cluster is supplied in the same call.
        /// </summary>
        private List<RouteConfig> GetRoutes()
        {
            var routes = YarpService.domainConfigurations.Select(x => x.Value.RouteConfig).ToList();
            return routes;
        }

        private List<ClusterConfig> GetClusters()
        {
            var clusters = YarpService.domainConfigurations.Select(x => x.Value.ClusterConfig).ToList();
            return clusters;
        }

        /// <summary>
        /// Credentials are looked up by Host.Value, which includes any port ("host:8080"). The
        /// other steps use Host.Host without the port, so a rule here must be stored under the
        /// exact host-and-port text clients send. Any exception inside passes the request on to
        /// next.
        /// </summary>
        public Task BasicAuthenticationProxyStep(HttpContext context, Func<Task> next)
        {
            try
            {
                if (YarpService.basicAuthentications.TryGetValue(context.Request.Host.Value, out BasicAuthenticationModel basicAuthentication))
                {
                    // With no header, returns 401 plus a Basic challenge, which prompts browsers
                    // to ask for credentials; the request is not forwarded.
                    if (!context.Request.Headers.ContainsKey("Authorization"))
                    {
                        context.Response.StatusCode = 401;
                        context.Response.Headers["WWW-Authenticate"] = "Basic realm=\"My Realm\"";
                        return Task.CompletedTask;
                    }
                    string authorization = context.Request.Headers["Authorization"];
                    if (!string.IsNullOrEmpty(authorization) && TryReadBasicCredentials(authorization, out string username, out string password))
                    {
                        // Plain ordinal string equality against the stored username and password;
                        // only a full match forwards the request.
                        if (username == basicAuthentication.Username && password == basicAuthentication.Password)
                        {
                            return next();
                        }
                    }

                    // Reached for a malformed header or for wrong credentials; both get the same
                    // 401 challenge.
                    context.Response.StatusCode = 401;
                    context.Response.Headers["WWW-Authenticate"] = "Basic realm=\"My Realm\"";
                    return Task.CompletedTask;
                }

                return next();
            }
            catch (Exception) { return next(); }
        }

        /// <summary>
        /// Parses "&lt;scheme&gt; &lt;base64&gt;". The base64 of "user:pa:ss" gives username "user"
        /// and password "pa:ss". The scheme word itself is never checked.
        /// </summary>
        private static bool TryReadBasicCredentials(string authorization, out string username, out string password)
        {
            username = null;
            password = null;

            // The split limit of 2 keeps everything after the first space together; a header with
            // no space fails the length check.
            string[] parts = authorization.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                return false;
            }

            string decodedAuthorization;
            try
            {
                // Invalid base64 throws FormatException and returns false. Bytes that are not
                // valid UTF-8 become replacement characters instead of failing.
                decodedAuthorization = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[1].Trim()));
            }
            catch (FormatException)
            {
                return false;
            }

            // Splits at the first colon only, so passwords may contain colons but usernames
            // cannot. Decoded text without a colon returns false.
            string[] credentials = decodedAuthorization.Split(':', 2);
            if (credentials.Length != 2)
            {
                return false;
            }

            username = credentials[0];
            password = credentials[1];
            return true;
        }

        /// <summary>
        /// Redirects only when the host (port stripped) is mapped to true and the request came over
        /// plain HTTP. An HTTPS request or a host mapped to false goes on to next.
        /// </summary>
        public Task RedirectHttpsProxyStep(HttpContext context, Func<Task> next)
        {
            try
            {
                var request = context.Request;

                if (YarpService.redirectHttpsDomains.TryGetValue(request.Host.Host, out bool isRedirect) && !context.Request.IsHttps && isRedirect)
                {
                    string url = $"https://{context.Request.Host}{context.Request.Path}{context.Request.QueryString}";
                    context.Response.Redirect(url);
                    return Task.CompletedTask;
                }

                return next();
            }
            catch (Exception) { return next(); }
        }
        /// <summary>
        /// Awaits the rest of the pipeline first, then checks the error feature that the forwarder
        /// sets when proxying fails; this is why it must be the outermost step.
        /// </summary>
        public async Task CheckLocalServerStep(HttpContext context, Func<Task> next)
        {
            await next();

            var errorFeature = context.Features.Get<IForwarderErrorFeature>();
            if (errorFeature != null)
            {
                // Only "no destinations" or a connection-level HttpRequestException or
                // SocketException gets the HTML page. Other forwarder errors keep the status the
                // forwarder chose.
                if (errorFeature.Error == ForwarderError.NoAvailableDestinations || errorFeature.Exception is HttpRequestException || errorFeature.Exception is System.Net.Sockets.SocketException)
                {
                    context.Response.StatusCode = 503;
                    // A $$ raw literal needs {{...}} to interpolate, so the single braces in the
                    // CSS are literal text and nothing is inserted into this page.
                    await context.Response.WriteAsync($$"""
                        <!DOCTYPE html>
                        <html lang="en">
                        <head>
                            <meta charset="UTF-8">
                            <meta name="viewport" content="width=device-width, initial-scale=1.0">
                            <title>Jalvolor Error</title>
                            <style>
                                /* Global Styling */
                                body {
                                    font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
                                    background-color: #f4f6f9;
                                    margin: 0;
                                    padding: 0;
                                    display: flex;
                                    justify-content: center;
                                    align-items: center;
                                    height: 100vh;
                                    color: #333;
                                }

                                .container {
                                    width: 90%;
                                    max-width: 700px;
                                    background-color: #ffffff;
                                    padding: 20px;
                                    border-radius: 10px;
                                    box-shadow: 0 10px 25px rgba(0, 0, 0, 0.1);
                                    text-align: center;
                                }

                                h1 {
                                    color: #d9534f;
                                    font-size: 28px;
                                    margin-bottom: 20px;
                                }

                                .error-box {
                                    background-color: #fbeaea;
                                    border: 1px solid #d9534f;
                                    padding: 15px;
                                    margin-bottom: 30px;
                                    color: #a94442;
                                    border-radius: 5px;
                                }

                                .error-box pre {
                                    background-color: #f9f9f9;
                                    padding: 15px;
                                    border-radius: 5px;
                                    font-family: 'Courier New', Courier, monospace;
                                    font-size: 14px;
                                    overflow-x: auto;
                                    text-align: left;
                                }

                                .info-box {
                                    text-align: left;
                                    margin-top: 20px;
                                }

                                .info-box h2 {
                                    font-size: 18px;
                                    color: #5a5a5a;
                                    margin-bottom: 10px;
                                }

                                .info-box p {
                                    margin-bottom: 15px;
                                }

                                .info-box a {
                                    color: #337ab7;
                                    text-decoration: none;
                                    font-weight: bold;
                                }

                                .info-box a:hover {
                                    text-decoration: underline;
                                }

                                .footer {
                                    font-size: 14px;
                                    color: #888;
                                    margin-top: 30px;
                                    border-top: 1px solid #e0e0e0;
                                    padding-top: 20px;
                                    text-align: center;
                                }

                                .logo img {
                                    width: 120px;
                                    margin-bottom: 20px;
                                }

                                .btn {
                                    background-color: #337ab7;
                                    color: #fff;
                                    padding: 10px 20px;
                                    text-decoration: none;
                                    border-radius: 5px;
                                    font-size: 16px;
                                    margin-top: 20px;
                                    display: inline-block;
                                    transition: background-color 0.3s ease;
                                }

                                .btn:hover {
                                    background-color: #286090;
                                }

                                /* Responsive Styling */
                                @media (max-width: 600px) {
                                    h1 {
                                        font-size: 24px;
                                    }

                                    .container {
                                        padding: 15px;
                                    }

                                    .error-box pre {
                                        font-size: 12px;
                                    }

                                    .btn {
                                        padding: 8px 15px;
                                        font-size: 14px;
                                    }
                                }

                            </style>
                        </head>
                        <body>

                            <div class="container">
                                <div class="logo">
                                    <img src="https://jalvolor.com/homepage/logoblue.png" alt="Jalvolor Logo">
                                </div>
                                <h1>Tunnel Recently Started or Stopped</h1>
                                <div class="error-box">
                                    <p>Traffic is currently being tunneled to the Jalvolor agent, but the main server is not accepting the connection at the moment. The tunnel may have been recently started or is currently stopped. Please ensure that the tunnel has been activated and check the connection status on the website before trying again.</p>
                                </div>

                                <div class="info-box">
                                    <h2>If you're the developer of this page:</h2>
                                    <p>Make sure the tunnel service is properly configured and running. Check the connection status on the website before trying again.</p>
                                    <p>For more information, visit the <a href="https://jalvolor.com/documents">Jalvolor documentation</a>.</p>

                                    <h2>If you're a visitor of this page:</h2>
                                    <p>Please wait a few minutes and <a href="">refresh the page</a>. If the issue persists, contact the developer for further assistance.</p>
                                </div>

                                <div class="footer">
                                    <p>&copy; Jalvolor. All rights reserved.</p>
                                </div>
                            </div>

                        </body>
                        </html>
                        """);
                }
            }
        }

        /// <summary>
        /// Logs only hosts present in allHost, queueing the tunnel id, token, full URL, client IP
        /// without the IPv4-mapped prefix, local time, an empty field and "HTTP". A null
        /// RemoteIpAddress throws, which is caught, so the request continues unlogged.
        /// </summary>
        public Task RequestLog(HttpContext context, Func<Task> next)
        {
            try
            {
                var request = context.Request;
                if (YarpService.allHost.TryGetValue(request.Host.Host, out Guid tunnelId))
                {
                    GalroBex.Services.CommonService.CreateRequestLogAndAddQueue(tunnelId, SignalRClient.authTokenStatic, $"{request.Scheme}://{request.Host}{request.Path}{request.QueryString}", context.Connection.RemoteIpAddress.ToString().Replace("::ffff:", string.Empty), DateTime.Now, string.Empty, eTunnelProtocol.HTTP.ToString());
                }

                return next();
            }
            catch (Exception) { return next(); }
        }

        /// <summary>
        /// Shown only for hosts present in isShowTrustedPage; the stored value is not consulted.
        /// Without the skip header or cookie, the page is written with status 200 and next is never
        /// called, so the request is not forwarded.
        /// </summary>
        public Task PhishingAlert(HttpContext context, Func<Task> next)
        {
            try
            {
                string host = context.Request.Host.Host;
                if (!YarpService.isShowTrustedPage.TryGetValue(host, out string? isShowTrustedPage))
                {
                    return next();
                }

                // The skip header's presence is enough; its value is ignored.
                if (context.Request.Headers.TryGetValue("jalvolor-skip-warning", out _))
                {
                    return next();
                }

                // Cookie presence with any value skips the page; the cookie is set by the continue
                // endpoint mapped in Configure.
                if (context.Request.Cookies.TryGetValue("jalvolor-skip-warning", out isShowTrustedPage))
                {
                    return next();
                }

                // In this $@ literal, doubled quotes produce quotes and doubled braces produce
                // literal CSS braces. Only {host} is inserted, and the Visit Site link targets the
                // continue endpoint.
                return context.Response.WriteAsync($@"<!DOCTYPE html><html lang=""en""><head><title>Jalvolor Warning</title><meta charset=""utf-8""><link rel=""shortcut icon"" href=""https://jalvolor.com/dashboard/assets/media/logos/favicon.ico""><link rel=""stylesheet"" href=""https://fonts.googleapis.com/css?family=Inter:300,400,500,600,700""><link href=""https://jalvolor.com/dashboard/assets/plugins/global/plugins.bundle.css"" rel=""stylesheet"" type=""text/css""><link href=""https://jalvolor.com/dashboard/assets/css/style.bundle.css"" rel=""stylesheet"" type=""text/css""></head><body id=""kt_body"" class=""app-blank bgi-size-cover bgi-position-center bgi-no-repeat""><div class=""d-flex flex-column flex-root""><style>body{{background-image:linear-gradient(to bottom right,#f33,#0c3e92)}}</style><div class=""d-flex flex-column flex-center flex-column-fluid""><div class=""d-flex flex-column flex-center text-center p-10""><div class=""card card-flush w-lg-900px py-5""><div class=""card-body py-15 py-lg-20""><div class=""mb-14""><a href=""https://jalvolor.com"" class=""""><img alt=""Logo"" src=""https://jalvolor.com/homepage/logoblue.png"" class=""h-100px""></a></div><h3 class=""fw-bolder text-gray-900 mb-5"">You are about to navigate to:</h3><h4 class=""fw-bolder text-gray-900 mb-5"">{host}</h4><div class=""fs-6 fw-semibold mb-2"">By choosing to proceed to this site, you acknowledge the following points:</div><div class=""fs-6 fw-semibold mb-10"">This website is hosted without charge via jalvolor.com You are encouraged to visit this site only if you have trust in the person who shared the link with you. Exercise caution when sharing sensitive personal or financial information, such as passwords, phone numbers, or credit card details.</div><div class=""mb-11""><a href=""https://google.com"" class=""btn btn-sm btn-danger"">Cancel</a><a href=""/Q8l4I3kO9nIRuQ6weJ45Z00nrqqYJD6aZA4fU4kkaOB"" class=""btn btn-sm btn-primary"" style=""margin-left: 10px;"">Visit Site</a></div><div class=""fs-6 fw-semibold mb-5"">Are you the site developer? We present this page to deter misuse. Visitors to your site will encounter this page just once.</div><div class=""fs-6 fw-semibold"">To eliminate this page:</div><div class=""fs-6 fw-semibold"">Implement and transmit a<code>jalvolor-skip-warning</code>request header of any value.</div><div class=""fs-6 fw-semibold"">Alternatively, upgrade to any premium<a href=""https://jalvolor.com"" style=""padding: 8px;"">jalvolor</a>account.</div></div></div></div></div></div></body></html>");
            }
            catch (Exception) { return next(); }
        }

        /// <summary>
        /// Returns true as soon as any network contains the address, and false for an empty list.
        /// Any exception, for example from a null list, returns true.
        /// </summary>
        public bool IsIPInRestriction(IPAddress ip, List<IPNetwork2> networks)
        {
            try
            {
                foreach (var network in networks)
                {
                    if (network.Contains(ip))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Allow-list mode lets through only addresses inside a listed network; deny-list mode
        /// blocks exactly those. Because IsIPInRestriction returns true on error, an error admits
        /// the request in allow mode and blocks it in deny mode.
        /// </summary>
        public Task IPRestrictionProxyStep(HttpContext context, Func<Task> next)
        {
            try
            {
                if (YarpService.ipRestrictions.TryGetValue(context.Request.Host.Host, out IPRestrictionModel ipFilter))
                {
                    // Removing "::ffff:" turns an IPv4-mapped IPv6 address into plain dotted IPv4,
                    // so it can match networks written as IPv4.
                    string ip = context.Connection.RemoteIpAddress?.ToString().Replace("::ffff:", "");
                    if (!string.IsNullOrEmpty(ip))
                    {
                        if (ipFilter.IsAllowIpRestriction)
                        {
                            // IPAddress.Parse throws on text it cannot read; the catch below then
                            // passes the request on.
                            if (IsIPInRestriction(IPAddress.Parse(ip), ipFilter.IPAddresses))
                            {
                                return next();
                            }
                            else
                            {
                                context.Response.StatusCode = 403;
                                return context.Response.WriteAsync("<html><body><h1>Access Denied</h1></body></html>");
                            }
                        }
                        else
                        {
                            if (IsIPInRestriction(IPAddress.Parse(ip), ipFilter.IPAddresses))
                            {
                                context.Response.StatusCode = 403;
                                return context.Response.WriteAsync("<html><body><h1>Access Denied</h1></body></html>");
                            }
                            else
                            {
                                return next();
                            }
                        }
                    }
                    else
                    {
                        // When the host has a rule but no remote address is available, the request
                        // is refused.
                        context.Response.StatusCode = 403;
                        return context.Response.WriteAsync("<html><body><h1>Access Denied</h1></body></html>");
                    }
                }

                // Hosts without an IP rule pass through unfiltered.
                return next();
            }
            catch (Exception) { return next(); }
        }
    }
}
