using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GalroBex.Enums.Tunnel;
using GalroBex.Models;
using GalroBex.Services;
using Newtonsoft.Json;
using Xunit;

namespace GalroBex.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which these need because the relay,
    /// tunnel, access-list and device dictionaries they assert on are static and shared.
    /// </summary>
    [Collection("Agent")]
    public class RelayTests
    {
        /// <summary>
        /// Starts an HTTP proxy relay on a free port and returns only once that port accepts
        /// connections, so callers can connect at once.
        /// </summary>
        private static async Task<ClientRelayPort> StartHttpProxyAsync(string relayId, Action<ClientRelayPort> configure = null)
        {
            var relay = new ClientRelayPort { UserRelayId = relayId, UserDomainGuidId = Guid.NewGuid(), Protocol = eTunnelProtocol.HttpProxy, ServerIp = "127.0.0.1", ServerListenerPort = Net.FreePort() };
            // Runs before serialization so the options set here reach the agent with StartRelay.
            configure?.Invoke(relay);
            await Net.Command("StartRelay", JsonConvert.SerializeObject(relay));
            Assert.True(await Net.WaitUntil(() => Net.IsListening(relay.ServerListenerPort)));
            return relay;
        }

        private static string Connect(int port) => $"CONNECT 127.0.0.1:{port} HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\n\r\n";

        /// <summary>
        /// "Connection: close" makes the web server end the stream, which lets a read to the end
        /// finish.
        /// </summary>
        private const string Inner = "GET / HTTP/1.1\r\nHost: inner\r\nConnection: close\r\n\r\n";

        [Fact]
        public async Task HttpProxyRelayServesPlainAndConnectRequestsAndStopFreesItsPort()
        {
            var web = await Net.StartTextAsync("hello-proxy");
            var relay = await StartHttpProxyAsync("http-proxy");
            int webPort = Net.Port(web.App);

            Assert.Contains("hello-proxy", await Net.RawAsync(relay.ServerListenerPort, Net.Get(webPort)));
            // The second payload goes through the tunnel after the CONNECT, so the text holds the
            // proxy's 200 followed by the inner response.
            string tunnelled = await Net.RawAsync(relay.ServerListenerPort, Connect(webPort), Inner);
            Assert.StartsWith("HTTP/1.1 200 Connection established", tunnelled);
            Assert.Contains("hello-proxy", tunnelled);
            // Tunnel status is keyed by UserDomainGuidId, not by UserRelayId.
            Assert.Equal("OK", SignalRClient.sessionStatus.UserTunnel[relay.UserDomainGuidId].TunnelStatus);

            await Net.Command("StopRelay", "http-proxy");
            // Stopping is asynchronous, so the port is polled until it is released.
            Assert.True(await Net.WaitUntil(() => !Net.IsListening(relay.ServerListenerPort)));
            Assert.False(SignalRClient.sessionStatus.UserTunnel.ContainsKey(relay.UserDomainGuidId));
            await web.App.StopAsync();
        }

        [Fact]
        public async Task ProxyBasicAuthenticationAnswers407UntilTheCredentialsAreRight()
        {
            var web = await Net.StartTextAsync("hello-auth");
            var relay = await StartHttpProxyAsync("proxy-auth", x =>
            {
                x.BasicAuthentication = true;
                x.BasicAuthenticationUsername = "user";
                x.BasicAuthenticationPassword = "secret";
            });
            int webPort = Net.Port(web.App);
            // Builds one header line; "user:secret" is Base64-encoded the way Basic authentication
            // expects.
            string Credentials(string pair) => $"Proxy-Authorization: Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes(pair))}\r\n";

            // Both a missing header and a wrong password must still answer 407.
            Assert.StartsWith("HTTP/1.1 407", await Net.RawAsync(relay.ServerListenerPort, Net.Get(webPort)));
            Assert.StartsWith("HTTP/1.1 407", await Net.RawAsync(relay.ServerListenerPort, Net.Get(webPort, Credentials("user:wrong"))));
            Assert.Contains("hello-auth", await Net.RawAsync(relay.ServerListenerPort, Net.Get(webPort, Credentials("user:secret"))));

            await Net.Command("StopRelay", "proxy-auth");
            await web.App.StopAsync();
        }

        [Fact]
        public async Task RotatingRelayServesTheServersProxyUserThroughTheAgent()
        {
            var web = await Net.StartTextAsync("hello-rotating");
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int serverPort = ((IPEndPoint)server.LocalEndpoint).Port;
            try
            {
                // A rotating relay does not listen; the agent dials out to ServerIp:ServerPort,
                // and this listener acts as the server.
                await Net.Command("StartRelay", JsonConvert.SerializeObject(new ClientRelayPort { UserRelayId = "rotating", UserDomainGuidId = Guid.NewGuid(), Protocol = eTunnelProtocol.RotatingHttp, ServerIp = "127.0.0.1", ServerPort = serverPort }));

                using var agent = await server.AcceptTcpClientAsync();
                var stream = agent.GetStream();
                // The agent first sends its token as raw UTF-8 with no length prefix, so exactly
                // the token's length is read.
                var deviceId = new byte[AgentFixture.Token.Length];
                await stream.ReadExactlyAsync(deviceId);
                Assert.Equal(AgentFixture.Token, Encoding.UTF8.GetString(deviceId));

                byte[] model = Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new RotatingSocketModel { Host = "127.0.0.1", Port = Net.Port(web.App), UserPass = "", Ip = "127.0.0.9" }));
                // The model goes as a 4-byte length from BitConverter, in machine byte order,
                // followed by System.Text.Json bytes.
                await stream.WriteAsync(BitConverter.GetBytes(model.Length));
                await stream.WriteAsync(model);
                // 39 is the exact length of "HTTP/1.1 200 Connection established\r\n\r\n".
                var established = new byte[39];
                await stream.ReadExactlyAsync(established);
                Assert.Equal("HTTP/1.1 200 Connection established\r\n\r\n", Encoding.ASCII.GetString(established));

                await stream.WriteAsync(Encoding.ASCII.GetBytes(Inner));
                Assert.Contains("hello-rotating", await new StreamReader(stream).ReadToEndAsync());
            }
            finally
            {
                // Runs even when an assertion fails, so the relay id and the port are freed for
                // the other tests.
                await Net.Command("StopRelay", "rotating");
                server.Stop();
                await web.App.StopAsync();
            }
        }

        [Fact]
        public async Task UdpLocalRelayCarriesADatagramAndItsReplyAndReportsTheBandwidth()
        {
            // Port 0 lets the OS pick the port; the echo task answers a single datagram only.
            using var echo = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            _ = Task.Run(async () =>
            {
                var datagram = await echo.ReceiveAsync();
                await echo.SendAsync(Encoding.ASCII.GetBytes("echo:" + Encoding.ASCII.GetString(datagram.Buffer)), datagram.RemoteEndPoint);
            });
            int listenerPort = Net.FreePort();
            var relay = new ClientRelayPort { UserRelayId = "udp-relay", UserDomainGuidId = Guid.NewGuid(), Protocol = eTunnelProtocol.UdpLocal, ServerIp = "::", ServerListenerPort = listenerPort, LocalIp = "127.0.0.1", Port = ((IPEndPoint)echo.Client.LocalEndPoint).Port };
            await Net.Command("StartRelay", JsonConvert.SerializeObject(relay));
            // UDP has no listening check, so the OK status stands for readiness.
            Assert.True(await Net.WaitUntil(() => SignalRClient.sessionStatus.UserTunnel.TryGetValue(relay.UserDomainGuidId, out var started) && started.TunnelStatus == "OK"));

            using var sender = new UdpClient();
            await sender.SendAsync(Encoding.ASCII.GetBytes("ping"), new IPEndPoint(IPAddress.Loopback, listenerPort));
            // A lost datagram fails after 5 seconds instead of hanging the run.
            var reply = await sender.ReceiveAsync(new CancellationTokenSource(5000).Token);
            Assert.Equal("echo:ping", Encoding.ASCII.GetString(reply.Buffer));

            // Bandwidth goes out every ten seconds: 4 bytes in and 9 out, reported twice over.
            Assert.True(await Net.WaitUntil(() => TestHub.Received.Contains(("UpdateBandwidthUsage", "{\"Item1\":\"udp-relay\",\"Item2\":26}")), 15));

            await Net.Command("StopRelay", "udp-relay");
            // Binding the same port on IPv6Any succeeds only once the relay has let it go; a
            // SocketException means it is still held.
            Assert.True(await Net.WaitUntil(() =>
            {
                try
                {
                    new UdpClient(new IPEndPoint(IPAddress.IPv6Any, listenerPort)).Dispose();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }));
        }

        [Fact]
        public async Task TunnelCountStopsTheRelaysTheServerNoLongerLists()
        {
            var kept = await StartHttpProxyAsync("kept");
            var dropped = await StartHttpProxyAsync("dropped");

            // TunnelCount lists the relays the server still has; any relay not in it is stopped.
            await Net.Command("TunnelCount", JsonConvert.SerializeObject(new List<Guid> { kept.UserDomainGuidId }));

            Assert.True(await Net.WaitUntil(() => !Net.IsListening(dropped.ServerListenerPort)));
            Assert.True(Net.IsListening(kept.ServerListenerPort));
            // Active relays are keyed by UserRelayId.
            Assert.True(RelayClientServer.activeRelayServers.ContainsKey("kept"));
            await Net.Command("StopRelay", "kept");
        }

        [Fact]
        public async Task AccessControlListAnswers403UntilItIsDeleted()
        {
            var web = await Net.StartTextAsync("hello-acl");
            var relay = await StartHttpProxyAsync("acl");
            int webPort = Net.Port(web.App);

            await Net.Command("AddAccessControlList", JsonConvert.SerializeObject((relay.UserDomainGuidId, false, new List<string> { "127.0.0.1" })));
            Assert.True(await Net.WaitUntil(() => SignalRClient.accessControlListDic.ContainsKey(relay.UserDomainGuidId)));
            Assert.StartsWith("HTTP/1.1 403 Forbidden", await Net.RawAsync(relay.ServerListenerPort, Net.Get(webPort)));

            await Net.Command("DeleteAccessControlList", relay.UserDomainGuidId.ToString());
            Assert.True(await Net.WaitUntil(() => !SignalRClient.accessControlListDic.ContainsKey(relay.UserDomainGuidId)));
            Assert.Contains("hello-acl", await Net.RawAsync(relay.ServerListenerPort, Net.Get(webPort)));

            await Net.Command("StopRelay", "acl");
            await web.App.StopAsync();
        }

        [Fact]
        public async Task ServerIpRestrictionDropsABlockedSender()
        {
            var web = await Net.StartTextAsync("hello-ip");
            var relay = await StartHttpProxyAsync("ip-rule");
            // The restriction key is the listener port followed by "-false", and the same key both
            // adds and clears the rule.
            string key = relay.ServerListenerPort + "-false";

            await Net.Command("AddServerIpRestriction", JsonConvert.SerializeObject((key, new List<string> { "127.0.0.1" })));
            Assert.True(await Net.WaitUntil(() => AllowedBlockedIpAdresses.userIpRestriction.ContainsKey(key)));
            // A blocked sender gets no response at all, so the read returns an empty string rather
            // than a 403.
            Assert.Equal(string.Empty, await Net.RawAsync(relay.ServerListenerPort, Net.Get(Net.Port(web.App))));

            // An empty list removes the key entirely rather than storing an empty rule.
            await Net.Command("AddServerIpRestriction", JsonConvert.SerializeObject((key, new List<string>())));
            Assert.True(await Net.WaitUntil(() => !AllowedBlockedIpAdresses.userIpRestriction.ContainsKey(key)));
            Assert.Contains("hello-ip", await Net.RawAsync(relay.ServerListenerPort, Net.Get(Net.Port(web.App))));

            await Net.Command("StopRelay", "ip-rule");
            await web.App.StopAsync();
        }

        [Fact]
        public async Task RequestLogsReachTheServerWithThePublicAddress()
        {
            var web = await Net.StartTextAsync("hello-log");
            var relay = await StartHttpProxyAsync("logged");

            await Net.RawAsync(relay.ServerListenerPort, Net.Get(Net.Port(web.App)));

            Assert.Equal("127.0.0.1", SignalRClient.ipAddress);
            // The logged destination carries the scheme and host but not the web server's port.
            Assert.True(await Net.WaitUntil(() => TestHub.Received.Any(x => x.Method == "AddRequestLogs" &&
                JsonConvert.DeserializeObject<List<RequestLog>>(x.Json).Any(log => log.UserRelayGuidId == relay.UserDomainGuidId && log.ClientIp == "127.0.0.1" && log.Destination == "http://127.0.0.1"))));

            await Net.Command("StopRelay", "logged");
            await web.App.StopAsync();
        }

        [Fact]
        public async Task RateLimitersBoundThroughputToTheirBytesPerSecond()
        {
            const int limit = 200_000;
            var tcp = new TcpGlobalRateLimiter(limit);
            // Uses up the initial allowance first, so the timed call below measures refill only.
            await tcp.WaitAsync(limit, CancellationToken.None);
            var clock = Stopwatch.StartNew();
            // One chunk larger than a second's allowance still passes, over more time.
            await tcp.WaitAsync(2 * limit, CancellationToken.None);
            // Achieved bytes per second over the limit: 400,000 bytes in 2 s gives 1.0; 0.2 to 1.3
            // leaves room for a slow machine.
            double tcpRatio = 2.0 * limit / clock.Elapsed.TotalSeconds / limit;
            Assert.InRange(tcpRatio, 0.2, 1.3);

            var udp = new UdpGlobalRateLimiter(limit);
            // Drains the initial burst until a request is refused, so the window below counts only
            // refill.
            while (await udp.AcquireAsync(1000))
            {
            }
            long granted = 0;
            clock.Restart();
            while (clock.Elapsed < TimeSpan.FromSeconds(2))
            {
                if (await udp.AcquireAsync(1000))
                {
                    granted += 1000;
                }
                else
                {
                    // A refused request waits briefly instead of spinning.
                    await Task.Delay(5);
                }
            }
            double udpRatio = granted / clock.Elapsed.TotalSeconds / limit;
            Assert.InRange(udpRatio, 0.2, 1.3);
        }

        [Fact]
        public async Task CanBeAccessAsyncAllowsAndBlocksHostsSubdomainsAndAddresses()
        {
            Guid allow = Guid.NewGuid(), block = Guid.NewGuid();
            // The instance methods fill the static list that CanBeAccessAsync reads; both ids are
            // removed again at the end.
            var client = new SignalRClient();
            await client.AddAccessControlList(allow, true, new List<string> { "example.test" });
            await client.AddAccessControlList(block, false, new List<string> { "10.0.0.0/8", "127.0.0.1" });

            // A guid with no list allows everything.
            Assert.True(await AccessControlListService.CanBeAccessAsync(Guid.NewGuid(), "anything.test"));
            Assert.True(await AccessControlListService.CanBeAccessAsync(allow, "example.test"));
            // Subdomains match, and case is ignored.
            Assert.True(await AccessControlListService.CanBeAccessAsync(allow, "www.Example.test"));
            // A bare suffix without a dot boundary is not a match.
            Assert.False(await AccessControlListService.CanBeAccessAsync(allow, "badexample.test"));
            Assert.False(await AccessControlListService.CanBeAccessAsync(block, "10.1.2.3"));
            Assert.False(await AccessControlListService.CanBeAccessAsync(block, "localhost"));
            // An address outside every blocked entry is allowed.
            Assert.True(await AccessControlListService.CanBeAccessAsync(block, "192.0.2.7"));

            client.DeleteAccessControlList(allow);
            client.DeleteAccessControlList(block);
        }
    }
}
