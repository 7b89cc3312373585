/*
 * Relays UDP traffic between remote senders and a local service, giving each sender endpoint its
 * own relay client. Start binds one dual-stack listening socket and publishes its actual port to
 * the shared session tunnel table. It then runs two background loops until cancellation. One
 * forwards each received datagram, after an IP allow check and optional download throttling. The
 * other evicts idle clients and reports accumulated traffic through byteCount.
 */
using GalroBex.Models;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net;
using GalroBex.Services;
using System.Net.NetworkInformation;
using Newtonsoft.Json;

namespace GalroBex
{
    public class UdpLocalClientRelay
    {
        /// <summary>
        /// Bytes received from remote senders since the last usage report, updated with Interlocked
        /// by the listener and swapped to zero by the reporter.
        /// </summary>
        public int byteCount = 0;

        private bool _isRateLimiterForDownload = false;
        private UdpGlobalRateLimiter _rateLimiterForDownload;

        private bool _isRateLimiterForUpload = false;
        private UdpGlobalRateLimiter _rateLimiterForUpload;

        public void Start(ClientRelayPort clientRelay, CancellationTokenSource cancellationToken)
        {
            #region SetRateLimiterValue
            if (clientRelay.DownloadRateLimit > 0)
            {
                _rateLimiterForDownload = new UdpGlobalRateLimiter(clientRelay.DownloadRateLimit);
                _isRateLimiterForDownload = true;
            }

            if (clientRelay.UploadRateLimit > 0)
            {
                _rateLimiterForUpload = new UdpGlobalRateLimiter(clientRelay.UploadRateLimit);
                _isRateLimiterForUpload = true;
            }
            #endregion

            // Only the literal "localhost" is resolved; the first returned address is used, with
            // the loopback address as a fallback if resolution throws.
            if (clientRelay.LocalIp == "localhost")
            {
                try
                {
                    var localhostIp = Dns.GetHostAddresses("localhost");
                    clientRelay.LocalIp = localhostIp[0].ToString();
                }
                catch
                {
                    clientRelay.LocalIp = IPAddress.Loopback.ToString();
                }
            }

            var connections = new ConcurrentDictionary<IPEndPoint, UdpClientJalvoLor>();

            var server = new UdpClient(AddressFamily.InterNetworkV6);
            // Turning off IPv6Only lets IPv4 senders arrive as IPv4-mapped addresses, which is why
            // the prefix is stripped later.
            server.Client.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
            server.Client.Bind(new IPEndPoint(IPAddress.Parse(clientRelay.ServerIp), clientRelay.ServerListenerPort));
            // Disposing the socket on cancellation makes a pending ReceiveAsync throw, so the
            // listener loop can observe the cancelled token.
            cancellationToken.Token.Register(server.Dispose);

            SignalRClient.sessionStatus.UserTunnel.TryGetValue(clientRelay.UserDomainGuidId, out ClientRelayPort udpPORT);
            // Writes back the port the socket actually got, which differs from the requested one
            // when the requested port was 0.
            udpPORT!.ServerListenerPort = ((IPEndPoint)server.Client.LocalEndPoint!).Port;
            SignalRClient.sessionStatus.UserTunnel.AddOrUpdate(clientRelay.UserDomainGuidId, udpPORT, (key, existingVal) => udpPORT);

            var relayServerClientPacketSend = Task.Run(async () =>
            {
                while (cancellationToken.IsCancellationRequested is false)
                {
                    await Task.Delay(10000);

                    foreach (var connection in connections.ToArray())
                    {
                        // The check runs every 10 seconds, so an idle client is removed between 60
                        // and 70 seconds after its last activity.
                        if (connection.Value.lastActivity + TimeSpan.FromSeconds(60) < DateTime.UtcNow)
                        {
                            connections.TryRemove(connection.Key, out UdpClientJalvoLor? value);
                            connection.Value.Stop();
                            value = null;
                        }
                    }

                    if (byteCount > 0)
                    {
                        // The exchange reads and zeroes the count atomically; the reported figure
                        // is doubled, so 1500 counted bytes are reported as 3000.
                        SocketClientToWeb.Send("UpdateBandwidthUsage", JsonConvert.SerializeObject((clientRelay.UserRelayId, (Interlocked.Exchange(ref byteCount, 0) * 2))));
                    }
                }

                // After cancellation, any clients still present are stopped.
                foreach (var connection in connections!)
                {
                    connection.Value.Stop();
                }
            });

            var relayServerClientPacketListener = Task.Run(async () =>
            {
                while (cancellationToken.IsCancellationRequested is false)
                {
                    try
                    {
                        var message = await server.ReceiveAsync();
                        var endpoint = message.RemoteEndPoint;
                        string ip = endpoint.Address.ToString().Replace("::ffff:", "");

                        if (AllowedBlockedIpAdresses.GetIpIsAllowed(clientRelay.ServerListenerPort, ip) is false)
                            continue;

                        // One relay client per remote endpoint; it shares the listening socket and
                        // receives the upload limiter.
                        var relayClient = connections.GetOrAdd(endpoint, ep => new UdpClientJalvoLor(server, endpoint!, new IPEndPoint(IPAddress.Parse(clientRelay.LocalIp), clientRelay.Port), this, udpPORT, _rateLimiterForUpload, _isRateLimiterForUpload)!);

                        if (_isRateLimiterForDownload)
                        {
                            // Polls every 100 ms until the limiter grants the whole packet length
                            // before forwarding.
                            while (await _rateLimiterForDownload!.AcquireAsync(message.Buffer.Length) is not true)
                            {
                                await Task.Delay(100);
                            }
                        }

                        await relayClient.SendToServer(message.Buffer, relayClient.Client);
                        Interlocked.Add(ref byteCount, message.Buffer.Length);
                    }
                    catch (Exception exception)
                    {
                    }
                }
            });
        }

    }
}
