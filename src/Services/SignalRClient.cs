using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using GalroBex.Enums.Tunnel;
using GalroBex.Middleware;
using GalroBex.Models;
using GalroBex.Models.Devices;
using GalroBex.Models.HttpInceptor;
using GalroBex.Services.StickRequest;
using GalroBex.Services.Yarp;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Spectre.Console;

namespace GalroBex.Services
{
    /// <summary>
    /// The agent's connection to the server's hub, the state the relays and the domain proxy share,
    /// and the commands that CommandCheckService hands on.
    /// </summary>
    public class SignalRClient
    {
        /// <summary>
        /// Set once in StartSignalRClientAsync. Before that it is null, so Send ends in its catch.
        /// </summary>
        public static HubConnection hubConnection;
        public static SessionStatus sessionStatus = new();
        public static string authTokenStatic = string.Empty;
        /// <summary>
        /// The token's UTF-8 bytes, sent first on every rotating proxy connection.
        /// </summary>
        public static byte[] deviceId = Array.Empty<byte>();
        /// <summary>
        /// The text /serverip returns, trimmed. It stays empty if that call fails.
        /// </summary>
        public static string ipAddress = string.Empty;
        public static UserInfo userInfoStatic = new();
        public static ConcurrentQueue<RequestLog> requestLogs = new();
        /// <summary>
        /// Per tunnel: the link and local address its outgoing sockets bind to.
        /// </summary>
        public static ConcurrentDictionary<Guid, (NetworkInterface Nic, IPEndPoint IpEndPoint, DateTime LastCheck)> tunnelsNetwork = new();
        public static IPEndPoint globalLocalIp;
        public static NetworkInterface globalLocalNetworkInterface;
        public static ConcurrentDictionary<string, UserUsbDevice> devices = new();
        public static Dictionary<string, GenericHttpStepExecutor> executors = new();
        /// <summary>
        /// Per tunnel: whether its list allows (true) or blocks (false) the entries.
        /// </summary>
        public static ConcurrentDictionary<Guid, (bool IsAllowList, List<string> Entries)> accessControlListDic = new();

        /// <summary>
        /// One client for every replay. Redirects are returned, not followed, so a replay gets a
        /// single response.
        /// </summary>
        private static readonly HttpClient replayClient = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, SslOptions = { RemoteCertificateValidationCallback = delegate { return true; } } });

        /// <summary>
        /// Connects to the hub, retrying until the server answers, then starts the domain proxy and
        /// the certificate renewal in the background and returns.
        /// </summary>
        public async Task StartSignalRClientAsync(string token, string protocol, int port, string version, bool showTunnels)
        {
            authTokenStatic = token;
            deviceId = Encoding.UTF8.GetBytes(token);
            // Read before connecting. UpdateSettingFileServer later changes both the value and the
            // file.
            YarpService._serverId = Yarp.CommonService.LoadServerIdFromTextFile();

            hubConnection = new HubConnectionBuilder()
                .WithUrl($"{ApplicationSettings.Default.ServerUrl}/agentHub?token={Uri.EscapeDataString(token)}&version={Uri.EscapeDataString(version)}")
                .WithAutomaticReconnect(new RetryForever())
                .Build();
            // Registered before StartAsync, so commands sent right after connecting have a
            // handler.
            hubConnection.On<MetaData>("Command", metaData => CommandCheckService.CommandCheckJobAsync(metaData));

            // Retried every five seconds without limit, so this method does not return until the
            // server answers.
            while (true)
            {
                try
                {
                    await hubConnection.StartAsync();
                    break;
                }
                catch
                {
                    await Task.Delay(5000);
                }
            }

            await GetMyIp();

            // Runs in the background for the agent's life. If it fails, the error is swallowed and
            // the host is not started again.
            _ = Task.Run(async () =>
            {
                try
                {
                    await YarpHostingService.CreateHostBuilder(Array.Empty<string>()).Build().RunAsync();
                }
                catch
                {
                }
            });

            TaskService.StartCertTaskAsync();

            if (showTunnels)
            {
                ShowTunnels();
            }
        }

        /// <summary>
        /// Uses MySocket.GetHandler for the request. A failure leaves ipAddress as it was.
        /// </summary>
        public async Task GetMyIp()
        {
            try
            {
                using var client = new HttpClient(MySocket.GetHandler());
                ipAddress = (await client.GetStringAsync(ApplicationSettings.Default.ServerUrl + "/serverip")).Trim();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Records the relay under its id and its tunnel id, then starts the client its protocol
        /// names. Anything thrown while starting marks it "Error".
        /// </summary>
        public void StartRelay(ClientRelayPort relay, DateTime commandDate)
        {
            try
            {
                // Set on the given object even when its id is already running; the running relay
                // keeps its own time.
                relay.StartedTime = commandDate;
                var cancellationTokenSource = new CancellationTokenSource();

                // A relay id that is already running is not started a second time.
                if (!RelayClientServer.activeRelayServers.TryAdd(relay.UserRelayId, Tuple.Create(relay, cancellationTokenSource)))
                {
                    return;
                }

                // A later relay with the same tunnel id but another relay id replaces this entry,
                // while both stay in activeRelayServers.
                sessionStatus.UserTunnel.AddOrUpdate(relay.UserDomainGuidId, relay, (key, value) => relay);

                if (relay.Device != null)
                {
                    DeviceInternetConnection.Get(relay.UserDomainGuidId, relay.Device);
                }

                // eTunnelProtocol.HTTP has no case: the relay is recorded in both maps, but no
                // client starts.
                switch (relay.Protocol)
                {
                    case eTunnelProtocol.HttpProxy:
                        // Not awaited, so StartRelay returns at once, and an error thrown later is
                        // not caught here. Only the token is passed; StopRelay ends it by
                        // cancelling.
                        _ = new HttpProxyClientRelay().StartTcpHttpProxyClient(relay, cancellationTokenSource.Token);
                        break;
                    case eTunnelProtocol.RotatingHttp:
                        new RotatingHttpProxyClient().StartRotatingHttpProxyClient(relay, cancellationTokenSource.Token);
                        break;
                    case eTunnelProtocol.UdpLocal:
                        // Only UdpLocal gets the source itself, and only UdpLocal is marked "OK"
                        // here.
                        new UdpLocalClientRelay().Start(relay, cancellationTokenSource);
                        relay.TunnelStatus = "OK";
                        break;
                }
            }
            catch (Exception)
            {
                // The id stays in activeRelayServers, so the same id is ignored until StopRelay
                // removes it.
                relay.TunnelStatus = "Error";
            }
        }

        public void StopRelay(string relayId, bool isTunnelCount)
        {
            try
            {
                // Removing first means two stops of the same id cancel only once.
                if (RelayClientServer.activeRelayServers.TryRemove(relayId, out var relay))
                {
                    relay.Item2.Cancel();
                    // Removes by tunnel id, so another relay sharing that tunnel id also loses its
                    // table entry.
                    sessionStatus.UserTunnel.TryRemove(relay.Item1.UserDomainGuidId, out _);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stops every active relay whose tunnel is not in the server's list.
        /// </summary>
        public void TunnelCount(List<Guid> runningTunnels)
        {
            // ToArray takes a snapshot, so StopRelay can remove entries during the loop.
            foreach (var relay in RelayClientServer.activeRelayServers.ToArray())
            {
                // A null list stops every relay.
                if (runningTunnels?.Contains(relay.Value.Item1.UserDomainGuidId) != true)
                {
                    StopRelay(relay.Key, true);
                }
            }
        }

        public void StartInceptorService(Guid tunnelId)
        {
            // Adding twice changes nothing; one StopInceptorService turns it off.
            RequestTrackingMiddleware.trackedTunnels.TryAdd(tunnelId, true);
        }

        public void StopInceptorService(Guid tunnelId)
        {
            RequestTrackingMiddleware.trackedTunnels.TryRemove(tunnelId, out _);
        }

        public async Task UserInfo(UserInfo userInfo)
        {
            // Replaced even when it has no domains. Domain configurations added earlier are not
            // removed here.
            userInfoStatic = userInfo;

            if (userInfo.DomainConfigs?.Count > 0)
            {
                await new YarpService().AddDomainConfigurationByDicAsync(JsonConvert.SerializeObject(userInfo.DomainConfigs));
            }
        }

        /// <summary>
        /// Sends a captured request again to this machine with its scheme, port and Host (over HTTPS
        /// also its TLS name), so that it takes the same route.
        /// </summary>
        public async Task ReplayRequest(ReplayRequestModel replayRequest)
        {
            try
            {
                // A URL that does not parse, or any send error, drops the replay without a trace.
                var uri = new Uri(replayRequest.Url);
                var request = new HttpRequestMessage(new HttpMethod(replayRequest.Method), $"{uri.Scheme}://127.0.0.1:{uri.Port}{uri.PathAndQuery}");

                if (!string.IsNullOrEmpty(replayRequest.Body))
                {
                    // StringContent brings its own Content-Type, which is replaced below when the
                    // capture had one.
                    request.Content = new StringContent(replayRequest.Body);
                }

                // Host is set from the URL below. Content-Length is left to the content, so it
                // matches the body actually sent.
                foreach (var header in replayRequest.Headers.Where(x => x.Key != "Host" && x.Key != "Content-Length"))
                {
                    // Content headers such as Content-Type are refused on the request. They go
                    // onto the content, or are dropped when there is no body.
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value) && request.Content != null)
                    {
                        request.Content.Headers.Remove(header.Key);
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                // The captured authority, so the proxy routes the replay as it did the original.
                request.Headers.Host = uri.Authority;
                // The response is only awaited and then disposed; its body is not read.
                using var response = await replayClient.SendAsync(request);
            }
            catch (Exception)
            {
            }
        }

        public void UpdateSettingFileServer(string ip, Guid serverId)
        {
            // The address is kept only in memory. The server id is also written to file and read
            // back on the next start.
            YarpService._ip = ip;
            YarpService._serverId = serverId.ToString();
            Yarp.CommonService.SaveServerIdToTextFile(YarpService._serverId);
        }

        public Task AddAccessControlList(Guid tunnelId, bool isAllowList, List<string> entries)
        {
            // Replaces any list for the tunnel. A null list becomes empty, which blocks nothing as
            // a block list and allows nothing as an allow list.
            accessControlListDic[tunnelId] = (isAllowList, entries ?? new List<string>());
            return Task.CompletedTask;
        }

        public void DeleteAccessControlList(Guid tunnelId)
        {
            accessControlListDic.TryRemove(tunnelId, out _);
        }

        /// <summary>
        /// The key is "&lt;port&gt;-true" for an allow list or "&lt;port&gt;-false" for a block
        /// list. An address without "/" is a single address; an empty list removes the key.
        /// </summary>
        public void AddServerIpRestriction(string key, List<string> addresses)
        {
            if (addresses == null || addresses.Count == 0)
            {
                AllowedBlockedIpAdresses.userIpRestriction.TryRemove(key, out _);
                return;
            }

            AllowedBlockedIpAdresses.userIpRestriction[key] = addresses.Select(x => IPNetwork2.Parse(x.Contains('/') ? x : x + "/32")).ToList();
        }

        /// <summary>
        /// The console's table of tunnels, refreshed every few seconds.
        /// </summary>
        private static void ShowTunnels()
        {
            _ = Task.Run(async () =>
            {
                await AnsiConsole.Live(new Table()).StartAsync(async context =>
                {
                    while (true)
                    {
                        // A new table each pass, so stopped tunnels drop out of the view.
                        var table = new Table()
                            .Title($"Server: {(hubConnection.State == HubConnectionState.Connected ? "[green]Connected[/]" : "[red]" + hubConnection.State + "[/]")}")
                            .AddColumns("Protocol", "Listener / Server", "Local", "Status", "Ping");

                        foreach (var tunnel in sessionStatus.UserTunnel.Values)
                        {
                            // A rotating relay shows the server port it connects to; the others
                            // show their listener port.
                            int serverPort = tunnel.Protocol == eTunnelProtocol.RotatingHttp ? tunnel.ServerPort : tunnel.ServerListenerPort;
                            table.AddRow(
                                tunnel.Protocol.ToString(),
                                Markup.Escape($"{tunnel.ServerIp}:{serverPort}"),
                                Markup.Escape(string.IsNullOrEmpty(tunnel.LocalIp) ? "-" : $"{tunnel.LocalIp}:{tunnel.Port}"),
                                Markup.Escape(tunnel.TunnelStatus ?? "-"),
                                $"{tunnel.Ping} ms");
                        }

                        context.UpdateTarget(table);
                        await Task.Delay(3000);
                    }
                });
            });
        }

        private class RetryForever : IRetryPolicy
        {
            /// <summary>
            /// The same five seconds for every attempt and never null, so reconnecting never gives
            /// up.
            /// </summary>
            public TimeSpan? NextRetryDelay(RetryContext retryContext) => TimeSpan.FromSeconds(5);
        }
    }
}
