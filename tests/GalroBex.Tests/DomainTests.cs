using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GalroBex.Models;
using GalroBex.Models.HttpInceptor;
using GalroBex.Models.YarpModel;
using GalroBex.Services;
using GalroBex.Services.Yarp;
using LetsEncrypt;
using Newtonsoft.Json;
using Xunit;

namespace GalroBex.Tests
{
    [Collection("Agent")]
    public class DomainTests
    {
        /// <summary>
        /// Redirects are not followed, so the 302 of an HTTPS domain can be checked. Cookies are
        /// not kept, so only a Cookie header set by hand is sent, and no cookie from one test
        /// reaches another.
        /// </summary>
        private static readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

        private static DomainConfigModel Domain(string host, string destination) => new()
        {
            Id = host,
            DomainId = 1,
            UserRelayGuidId = Guid.NewGuid(),
            Domains = new List<string> { host },
            Destination = destination
        };

        /// <summary>
        /// AddDomainConfiguration as the server sends it, then waits until the host is routed.
        /// </summary>
        private static async Task AddAsync(DomainConfigModel domain)
        {
            await Net.Command("AddDomainConfiguration", JsonConvert.SerializeObject(domain));
            // The host's key in redirectHttpsDomains is taken as the sign that the host is routed,
            // also for domains that are not HTTPS.
            Assert.True(await Net.WaitUntil(() => YarpService.redirectHttpsDomains.ContainsKey(domain.Domains[0])));
        }

        private static async Task<HttpResponseMessage> GetAsync(string host, string path = "/", Action<HttpRequestMessage> configure = null)
        {
            // Connects to port 80 on loopback and picks the domain through the Host header alone,
            // so no name lookup is needed.
            var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1" + path);
            request.Headers.Host = host;
            configure?.Invoke(request);
            return await client.SendAsync(request);
        }

        private static async Task<string> TextAsync(string host, Action<HttpRequestMessage> configure = null) =>
            await (await GetAsync(host, "/", configure)).Content.ReadAsStringAsync();

        [Fact]
        public async Task AddDomainConfigurationRoutesTheHostToItsLocalDestination()
        {
            var web = await Net.StartTextAsync("hello-domain");
            await AddAsync(Domain("route.test", Net.Url(web.App)));

            Assert.Equal("hello-domain", await TextAsync("route.test"));
            // The agent's certificate request carries the host in its domains query value.
            Assert.Contains(AgentFixture.CertificateCalls, x => x.StartsWith("CreateCertificateAsync") && x.Contains("domains=route.test"));
            await web.App.StopAsync();
        }

        [Fact]
        public async Task UserInfoKeepsTheTokenNameAndRoutesEveryDomainItCarries()
        {
            var web = await Net.StartTextAsync("hello-user");
            var userInfo = new UserInfo { AuthTokenName = "my-token", DomainConfigs = new List<DomainConfigModel> { Domain("one.test", Net.Url(web.App)), Domain("two.test", Net.Url(web.App)) } };

            await Net.Command("UserInfo", JsonConvert.SerializeObject(userInfo));

            Assert.True(await Net.WaitUntil(() => SignalRClient.userInfoStatic.AuthTokenName == "my-token"));
            Assert.True(await Net.WaitUntil(() => YarpService.redirectHttpsDomains.ContainsKey("two.test")));
            Assert.Equal("hello-user", await TextAsync("one.test"));
            Assert.Equal("hello-user", await TextAsync("two.test"));
            await web.App.StopAsync();
        }

        [Fact]
        public async Task SetBasicAuthenticationsAsks401UntilTheCredentialsAreGiven()
        {
            var web = await Net.StartTextAsync("hello-basic");
            var domain = Domain("basic.test", Net.Url(web.App));
            await AddAsync(domain);
            domain.BasicAuthentication = true;
            domain.BasicAuthenticationUsername = "user";
            domain.BasicAuthenticationPassword = "pass";

            // The same domain, already routed, is sent again with the credentials set. Until the
            // rule is stored, requests still pass.
            await Net.Command("SetBasicAuthentications", JsonConvert.SerializeObject(domain));
            Assert.True(await Net.WaitUntil(() => YarpService.basicAuthentications.ContainsKey("basic.test")));

            Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync("basic.test")).StatusCode);
            Assert.Equal("hello-basic", await TextAsync("basic.test", request =>
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("user:pass")))));
            await web.App.StopAsync();
        }

        [Fact]
        public async Task SetIpRestrictionsBlocksListedAddressesOrAllowsOnlyThem()
        {
            var web = await Net.StartTextAsync("hello-ip");
            var domain = Domain("iprule.test", Net.Url(web.App));
            await AddAsync(domain);

            domain.IPAddress = new List<string> { "127.0.0.1" };
            domain.IsAllowIpRestriction = false;
            await Net.Command("SetIpRestrictions", JsonConvert.SerializeObject(domain));
            Assert.True(await Net.WaitUntil(() => YarpService.ipRestrictions.ContainsKey("iprule.test")));
            // The denial is checked by its page text, not by a status code.
            Assert.Contains("Access Denied", await TextAsync("iprule.test"));

            domain.IPAddress = new List<string> { "10.0.0.0/8" };
            domain.IsAllowIpRestriction = true;
            await Net.Command("SetIpRestrictions", JsonConvert.SerializeObject(domain));
            // Waiting for the flag to turn true shows the allow list replaced the earlier block
            // list.
            Assert.True(await Net.WaitUntil(() => YarpService.ipRestrictions["iprule.test"].IsAllowIpRestriction));
            Assert.Contains("Access Denied", await TextAsync("iprule.test"));

            domain.IPAddress = new List<string> { "127.0.0.0/8" };
            await Net.Command("SetIpRestrictions", JsonConvert.SerializeObject(domain));
            Assert.True(await Net.WaitUntil(() => YarpService.ipRestrictions["iprule.test"].IPAddresses[0].Cidr == 8 && YarpService.ipRestrictions["iprule.test"].IPAddresses[0].Contains(IPAddress.Loopback)));
            Assert.Equal("hello-ip", await TextAsync("iprule.test"));

            // An entry that does not parse leaves the others in force.
            domain.IPAddress = new List<string> { "not-an-address", "127.0.0.1" };
            domain.IsAllowIpRestriction = false;
            await Net.Command("SetIpRestrictions", JsonConvert.SerializeObject(domain));
            // Waiting for the flag to turn false shows this set replaced the allow list.
            Assert.True(await Net.WaitUntil(() => !YarpService.ipRestrictions["iprule.test"].IsAllowIpRestriction));
            Assert.Contains("Access Denied", await TextAsync("iprule.test"));

            // A single IPv6 address blocks that address alone.
            domain.IPAddress = new List<string> { "::2" };
            await Net.Command("SetIpRestrictions", JsonConvert.SerializeObject(domain));
            Assert.True(await Net.WaitUntil(() => YarpService.ipRestrictions["iprule.test"].IPAddresses[0].Cidr == 128));
            // The request goes over IPv6 from ::1 with the Host still iprule.test. It passes
            // because ::2 is blocked as one address.
            Assert.Equal("hello-ip", await TextAsync("iprule.test", request => request.RequestUri = new Uri("http://[::1]/")));
            await web.App.StopAsync();
        }

        [Fact]
        public async Task HttpsDomainRedirectsPlainRequests()
        {
            // Port 1 is never reached, because the redirect is answered before any forwarding.
            var domain = Domain("secure.test", "http://127.0.0.1:1");
            domain.IsHttps = true;
            await AddAsync(domain);

            var response = await GetAsync("secure.test", "/page?x=1");

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            // The redirect keeps the path and query of the plain request.
            Assert.Equal("https://secure.test/page?x=1", response.Headers.Location.ToString());
        }

        [Fact]
        public async Task FreeUsersHostShowsTheWarningPageUntilItIsSkipped()
        {
            var web = await Net.StartTextAsync("hello-free");
            var domain = Domain("free.test", Net.Url(web.App));
            domain.IsFreeUser = true;
            await AddAsync(domain);

            Assert.Contains("Jalvolor Warning", await TextAsync("free.test"));
            Assert.Equal("hello-free", await TextAsync("free.test", request => request.Headers.Add("jalvolor-skip-warning", "1")));

            var skip = await GetAsync("free.test", "/Q5t8F1lK4gUTjY0kzP70D87skvcRLG7rGN8kG8wsuZU");
            // Only the name=value part of the cookie the skip path sets is sent back.
            string cookie = skip.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
            Assert.Equal("hello-free", await TextAsync("free.test", request => request.Headers.Add("Cookie", cookie)));
            await web.App.StopAsync();
        }

        [Fact]
        public async Task StoppedDestinationGivesThe503Page()
        {
            // Nothing listens on the freed port, so forwarding fails and the agent gives its 503
            // page.
            await AddAsync(Domain("stopped.test", $"http://127.0.0.1:{Net.FreePort()}"));

            var response = await GetAsync("stopped.test");

            Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
            Assert.Contains("Tunnel Recently Started or Stopped", await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// A self-signed certificate for the host, put in certcache where the agent looks for it.
        /// </summary>
        private static X509Certificate2 PutCertificate(string host)
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(60));
            Directory.CreateDirectory("certcache");
            // Relative to the current folder. The file holds the certificate first, then its key.
            File.WriteAllText(Path.Combine("certcache", $"zerossl_{host}.pem"), certificate.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem());
            return certificate;
        }

        /// <summary>
        /// Sends the raw request to port 443 over TLS with the host as the TLS name; returns the
        /// certificate the agent presented and the answer.
        /// </summary>
        private static async Task<(X509Certificate2 Certificate, string Answer)> TlsAsync(string host, string request)
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(IPAddress.Loopback, 443);
            // Any certificate is accepted, as the test certificates are self-signed. The host
            // given to AuthenticateAsClientAsync is the SNI name.
            using var tls = new SslStream(tcp.GetStream(), false, (sender, cert, chain, errors) => true);
            await tls.AuthenticateAsClientAsync(host);
            await tls.WriteAsync(Encoding.ASCII.GetBytes(request));
            // Reading to the end works only because the request asks for Connection: close.
            return (new X509Certificate2(tls.RemoteCertificate), await new StreamReader(tls).ReadToEndAsync());
        }

        [Fact]
        public async Task CertificateInCertcacheIsServedBySniOn443()
        {
            using var certificate = PutCertificate("sni.test");
            var web = await Net.StartTextAsync("hello-tls");
            await AddAsync(Domain("sni.test", Net.Url(web.App)));

            var (presented, answer) = await TlsAsync("sni.test", "GET / HTTP/1.1\r\nHost: sni.test\r\nConnection: close\r\n\r\n");

            // A matching thumbprint shows the agent picked the certcache file by the SNI name.
            Assert.Equal(certificate.Thumbprint, presented.Thumbprint);
            Assert.Contains("hello-tls", answer);
            await web.App.StopAsync();
        }

        [Fact]
        public async Task ValidationAndChallengeFilesAreServed()
        {
            // Both entries are put straight into the static lookups that the validation and
            // challenge paths answer from.
            ZeroSslService._verifyValues["unique-value.txt"] = "verification-text";
            CertificateRequestService._values["challenge-token"] = new OrderInfo { Order = "order", HostName = "acme.test", Challenge = new Challenge { KeyAuthz = "key-authorization" } };

            Assert.Equal("verification-text", await TextAsync("any.test", request => request.RequestUri = new Uri("http://127.0.0.1/.well-known/pki-validation/unique-value.txt")));
            Assert.Equal("key-authorization", await TextAsync("any.test", request => request.RequestUri = new Uri("http://127.0.0.1/.well-known/acme-challenge/challenge-token")));
            // This file is what the stub BuildCertificate writes, so its presence shows the
            // challenge went on to build a certificate.
            Assert.True(await Net.WaitUntil(() => File.Exists(Path.Combine("certcache", "cert.pem_acme.test.pem"))));
        }

        [Fact]
        public async Task InceptorReportsRequestsAndReplayRequestSendsThemAgain()
        {
            using var certificate = PutCertificate("inceptor.test");
            var web = await Net.StartTextAsync("hello-inceptor");
            var domain = Domain("inceptor.test", Net.Url(web.App));
            domain.IsHttps = true;
            await AddAsync(domain);
            await Net.Command("StartIncetorService", domain.UserRelayGuidId.ToString());
            Assert.True(await Net.WaitUntil(() => GalroBex.Middleware.RequestTrackingMiddleware.trackedTunnels.ContainsKey(domain.UserRelayGuidId)));

            await TlsAsync("inceptor.test", "POST /form?a=1 HTTP/1.1\r\nHost: inceptor.test\r\nContent-Length: 4\r\nConnection: close\r\n\r\nx=42");
            // TestHub.Received is shared by every test, so captures are filtered by this domain's
            // tunnel id.
            List<ReplayRequestModel> Captured() => TestHub.Received.Where(x => x.Method == "HttpInceptor")
                .Select(x => JsonConvert.DeserializeObject<ReplayRequestModel>(x.Json)).Where(x => x.TunnelId == domain.UserRelayGuidId).ToList();
            Assert.True(await Net.WaitUntil(() => Captured().Count == 1));
            Assert.Equal(("POST", "https://inceptor.test/form?a=1", "x=42", 200), (Captured()[0].Method, Captured()[0].Url, Captured()[0].Body, Captured()[0].StatusCode));

            // Replayed over HTTPS as captured, not to plain HTTP where the redirect would stop it.
            await Net.Command("ReplayRequest", JsonConvert.SerializeObject(Captured()[0]));
            // The replay is captured as well, which gives two captures and two requests at the web
            // service.
            Assert.True(await Net.WaitUntil(() => Captured().Count == 2 && web.Requests.Count == 2));
            Assert.All(web.Requests, x => Assert.Equal(("POST", "/form?a=1", "x=42"), (x.Method, x.PathAndQuery, x.Body)));

            await Net.Command("StopIncetorService", domain.UserRelayGuidId.ToString());
            await web.App.StopAsync();
        }

        [Fact]
        public async Task UpdateSettingFileServerWritesTheServerId()
        {
            var earlierId = Guid.NewGuid();
            var serverId = Guid.NewGuid();

            // The agent reads the id back at its start: the id saved last is the one it gets.
            await Net.Command("UpdateSettingFileServer", JsonConvert.SerializeObject(("127.0.0.1", earlierId)));
            // Waiting for the first id before sending the second keeps the two writes in order.
            Assert.True(await Net.WaitUntil(() => GalroBex.Services.Yarp.CommonService.LoadServerIdFromTextFile() == earlierId.ToString()));
            await Net.Command("UpdateSettingFileServer", JsonConvert.SerializeObject(("127.0.0.1", serverId)));

            Assert.True(await Net.WaitUntil(() => GalroBex.Services.Yarp.CommonService.LoadServerIdFromTextFile() == serverId.ToString()));
            Assert.Equal(serverId.ToString(), YarpService._serverId);
        }

        [Fact]
        public async Task DailyRenewalAsksForCertificatesThatExpireWithinElevenDays()
        {
            // Each value is the domain id and the expiry. 10 days away falls within eleven days
            // and 12 does not.
            YarpService._hostCerts["soon.test"] = Tuple.Create(11L, DateTime.Now.AddDays(10));
            YarpService._hostCerts["later.test"] = Tuple.Create(12L, DateTime.Now.AddDays(12));

            TaskService.StartCertTaskAsync();

            // The renewal request carries the domain id and host of the certificate about to
            // expire.
            Assert.True(await Net.WaitUntil(() => AgentFixture.CertificateCalls.Any(x => x.Contains("domainId=11&domains=soon.test"))));
            Assert.DoesNotContain(AgentFixture.CertificateCalls, x => x.Contains("later.test"));
            // _hostCerts is static, so these entries are removed for the tests that follow.
            YarpService._hostCerts.Clear();
        }
    }
}
