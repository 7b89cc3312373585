using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using static System.Net.Mime.MediaTypeNames;
using GalroBex.Enums;
using GalroBex.Models;
using GalroBex.Services;

namespace GalroBex
{
    internal class RotatingHttpProxyClient
    {
        #region Variables

        private TimeSpan timeout = TimeSpan.FromSeconds(30);
        private TimeSpan readWriteTimeout = TimeSpan.FromSeconds(60);

        private DateTime _lastHeartBeatReceived = DateTime.MinValue;
        private DateTime _lastReceivedDate = DateTime.Now;
        private byte[] connectionEstablished = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
        private (AddressFamily, ConnectionType, string, int) connectionInfo = (AddressFamily.InterNetwork, ConnectionType.Ipv4, null, 0);

        private CancellationToken token;
        private Guid userRelayGuidId;
        private ClientRelayPort _clientRelayPortMain;

        private TcpGlobalRateLimiter? _rateLimiterForDownload;
        private TcpGlobalRateLimiter? _rateLimiterForUpload;

        private bool _isRateLimiterForDownload = false;
        private bool _isRateLimiterForUpload = false;

        #endregion

        /// <summary>
        /// Connect to server and get a tunnel
        /// Close tunnel if client closes it
        /// </summary>
        public void StartRotatingHttpProxyClient(ClientRelayPort clientRelayPortMain, CancellationToken cancellationToken)
        {
            #region Rate limiter

            if (clientRelayPortMain.DownloadRateLimit > 0)
            {
                _rateLimiterForDownload = new TcpGlobalRateLimiter(clientRelayPortMain.DownloadRateLimit);
                _isRateLimiterForDownload = true;
            }
            if (clientRelayPortMain.UploadRateLimit > 0)
            {
                _rateLimiterForUpload = new TcpGlobalRateLimiter(clientRelayPortMain.UploadRateLimit);
                _isRateLimiterForUpload = true;
            }
        
            #endregion

            _clientRelayPortMain = clientRelayPortMain;


            var connection = CommonService.SelectConnection(clientRelayPortMain.ServerIp, clientRelayPortMain.ServerIPv6,
                clientRelayPortMain.ServerDomain)
                .ContinueWith(task =>
                {
                    var connectionInfoTemp = task.Result;
                    connectionInfo = (connectionInfoTemp.Item1, connectionInfoTemp.Item2, connectionInfoTemp.Item3, clientRelayPortMain.ServerPort);
                });
            connection.Wait();
        
            token = cancellationToken;
            userRelayGuidId = clientRelayPortMain.UserDomainGuidId;

            Task.Run(async () =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        Task.Run(async () => await ConnectServerAndClientAsync().ConfigureAwait(false))
                            .ConfigureAwait(false);
                    }
                    catch
                    {
                        // ignored
                    }
                    finally
                    {
                        await Task.Delay(2000).ConfigureAwait(false);
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
            
            Task.Run(async () =>
            {                
                using var ping = new Ping();
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        var latency = await ping.SendPingAsync(connectionInfo.Item3, 5000).ConfigureAwait(false);
                        var pingLatency = latency.RoundtripTime;
                        if (SignalRClient.sessionStatus.UserTunnel.TryGetValue(clientRelayPortMain.UserDomainGuidId,
                                out var clientRelay))
                        {
                            clientRelay.TunnelStatus =
                                _lastHeartBeatReceived.AddSeconds(240) < DateTime.Now ? "Connecting" : "OK";
                            clientRelay.Ping = pingLatency;
                            SignalRClient.sessionStatus.UserTunnel.AddOrUpdate(clientRelayPortMain.UserDomainGuidId,
                                clientRelay, (key, existingVal) => clientRelay);
                        }
                        
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                    finally
                    {
                        await Task.Delay(15000, cancellationToken).ConfigureAwait(false);
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        #region TCP Relay

        private async Task ConnectServerAndClientAsync()
        {
            var cancellationTokenSource = new CancellationTokenSource(timeout);
            string rotatingSocketModelJson = string.Empty;
            var listener = MySocket.GetSocket(_clientRelayPortMain.UserDomainGuidId, connectionInfo.Item1);
            try
            {
                await listener.ConnectAsync(connectionInfo.Item3, connectionInfo.Item4, cancellationTokenSource.Token)
                    .ConfigureAwait(false);
                _lastHeartBeatReceived = DateTime.Now;
                await listener.SendAsync(SignalRClient.deviceId, SocketFlags.None, cancellationTokenSource.Token)
                    .ConfigureAwait(false);
                cancellationTokenSource?.Dispose();
                cancellationTokenSource = new CancellationTokenSource(timeout); // Initialize here
                var byteCountJson = new byte[4];
                await listener.ReceiveAsync(byteCountJson, SocketFlags.None, cancellationTokenSource.Token)
                    .ConfigureAwait(false);

                if (BitConverter.ToInt32(byteCountJson, 0) > 0)
                {
                    var dataLength = BitConverter.ToInt32(byteCountJson, 0);
                    var data = new byte[dataLength];
                    var received = 0;
                    while (received < data.Length)
                    {
                        var count = await listener.ReceiveAsync(data.AsMemory(received), SocketFlags.None,
                            cancellationTokenSource.Token).ConfigureAwait(false);
                        if (count == 0)
                            break;
                        received += count;
                    }
                    rotatingSocketModelJson = Encoding.UTF8.GetString(data, 0, data.Length);

                    if (!string.IsNullOrEmpty(rotatingSocketModelJson))
                    {
                        var model = JsonSerializer.Deserialize<RotatingSocketModel>(rotatingSocketModelJson);
                        if (model != null && listener.Connected && !string.IsNullOrEmpty(model.Host))
                        {
                            Task.Run(async () => await ConnectServerAndClientAsync().ConfigureAwait(false));
                            _lastReceivedDate = DateTime.Now;
                            await HandleTCPRequestAsync(listener, model).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                cancellationTokenSource?.Dispose();
                listener?.Close();
                listener?.Dispose();
            }
        }

        private async Task HandleTCPRequestAsync(Socket socket, RotatingSocketModel rotatingSocketModel)
        {
            Socket outClient;
            if (_clientRelayPortMain.JustConnectWithIpv4)
            {
                outClient = MySocket.GetSocket(_clientRelayPortMain.UserDomainGuidId, AddressFamily.InterNetwork);
            }
            else
            {
                outClient = MySocket.GetSocket(_clientRelayPortMain.UserDomainGuidId);    
            }
            
            var cancelationToken = new CancellationTokenSource(timeout);
            var cancellationTokenForCopy = new CancellationTokenSource();
            try
            {
                await outClient.ConnectAsync(rotatingSocketModel.Host, rotatingSocketModel.Port, cancelationToken.Token)
                    .ConfigureAwait(false);
                cancelationToken?.Dispose();

                var typeHttp = "http";

                // A plain request comes with its first request to forward; a CONNECT comes without.
                if (!string.IsNullOrEmpty(rotatingSocketModel.FistRequestString))
                {
                    var request = Encoding.UTF8.GetBytes(rotatingSocketModel.FistRequestString);
                    cancelationToken = new CancellationTokenSource(timeout);
                    await outClient.SendAsync(request, SocketFlags.None, cancelationToken.Token).ConfigureAwait(false);
                    cancelationToken?.Dispose();
                }
                else
                {
                    typeHttp = "https";
                    cancelationToken = new CancellationTokenSource(timeout);
                    await socket.SendAsync(connectionEstablished, cancelationToken.Token).ConfigureAwait(false);
                    cancelationToken?.Dispose();
                }
                if (string.IsNullOrEmpty(rotatingSocketModel.UserPass))
                    rotatingSocketModel.UserPass = string.Empty;

                CommonService.CreateRequestLogAndAddQueue(userRelayGuidId, SignalRClient.ipAddress,
                    typeHttp + "://" + rotatingSocketModel.Host, rotatingSocketModel.Ip, DateTime.Now,
                    rotatingSocketModel.UserPass,
                    "RotatingHTTP --- " + SignalRClient.authTokenStatic);

                using (var outStream = new NetworkStream(outClient, true))
                using (var clientStream = new NetworkStream(socket, true))
                {
                    await Task.WhenAny(
                            CopyToAsyncDownload(outStream, clientStream, 16384, cancellationTokenForCopy.Token),
                            CopyToAsyncUpload(clientStream, outStream, 16384, cancellationTokenForCopy.Token))
                        .ConfigureAwait(false);
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                try
                {
                    cancelationToken?.Dispose();
                    cancellationTokenForCopy?.Cancel();
                    cancellationTokenForCopy?.Dispose();
                    socket?.Dispose();
                    outClient?.Dispose();
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        private async Task CopyToAsyncUpload(Stream source, Stream destination, int bufferSize,
            CancellationToken cancellationToken)
        {
            var buffer = new byte[bufferSize];
            try
            {
                int bytesRead;
                while ((bytesRead = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0)
                {
                    if (_isRateLimiterForUpload)
                    {
                        await _rateLimiterForUpload.WaitAsync(bytesRead, cancellationToken);
                    }
                    await destination.WriteAsync(new ReadOnlyMemory<byte>(buffer, 0, bytesRead), cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            catch
            {
                // ignored
            }
        }

        private async Task CopyToAsyncDownload(Stream source, Stream destination, int bufferSize,
            CancellationToken cancellationToken)
        {
            var buffer = new byte[bufferSize];
            try
            {
                int bytesRead;
                while ((bytesRead = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0)
                {
                    if (_isRateLimiterForDownload)
                    {
                        await _rateLimiterForDownload.WaitAsync(bytesRead, cancellationToken);
                    }
                    await destination.WriteAsync(new ReadOnlyMemory<byte>(buffer, 0, bytesRead), cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            catch
            {
                // ignored
            }
        }

        #endregion
    }
}
