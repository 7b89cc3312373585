using System.Net;
using System.Net.Sockets;
using GalroBex.Models;
using GalroBex.Services;

namespace GalroBex
{
    /// <summary>
    /// One remote sender of a local UDP relay: its datagrams go to the local service from a socket
    /// of its own, and the service's replies go back to the sender through the relay's server
    /// socket.
    /// </summary>
    public class UdpClientJalvoLor
    {
        public UdpClient Client { get; }
        /// <summary>
        /// UTC time of the last datagram in either direction.
        /// </summary>
        public DateTime lastActivity = DateTime.UtcNow;

        private readonly UdpClient _server;
        private readonly IPEndPoint _remoteEndPoint;
        private readonly IPEndPoint _localEndPoint;
        private readonly UdpLocalClientRelay _relay;
        private readonly UdpGlobalRateLimiter _uploadLimiter;
        private readonly bool _isUploadLimited;
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        private Task _receiveLoop;

        public UdpClientJalvoLor(UdpClient server, IPEndPoint remoteEndPoint, IPEndPoint localEndPoint, UdpLocalClientRelay relay, ClientRelayPort clientRelayPort, UdpGlobalRateLimiter uploadLimiter, bool isUploadLimited)
        {
            _server = server;
            _remoteEndPoint = remoteEndPoint;
            _localEndPoint = localEndPoint;
            _relay = relay;
            _uploadLimiter = uploadLimiter;
            _isUploadLimited = isUploadLimited;
            // Created through MySocket by tunnel id, one socket per remote sender.
            Client = MySocket.GetUdpClient(clientRelayPort.UserDomainGuidId);
        }

        public async Task SendToServer(byte[] data, UdpClient client)
        {
            lastActivity = DateTime.UtcNow;
            // The client passed must be Client, since replies are read only from Client.
            await client.SendAsync(data, data.Length, _localEndPoint);
            // The socket has a local address only after its first send.
            _receiveLoop ??= ReceiveFromLocalAsync();
        }

        private async Task ReceiveFromLocalAsync()
        {
            try
            {
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    // Stop's cancel or dispose ends this loop through the catch below.
                    UdpReceiveResult reply = await Client.ReceiveAsync(_cancellationTokenSource.Token);
                    lastActivity = DateTime.UtcNow;

                    // A reply waits in 100 ms steps until the shared bucket lets it pass. It is
                    // delayed, never dropped.
                    if (_isUploadLimited)
                    {
                        while (await _uploadLimiter.AcquireAsync(reply.Buffer.Length) is not true)
                        {
                            await Task.Delay(100);
                        }
                    }

                    // Sent from the relay's listening socket, so the sender gets replies from the
                    // address it sent to.
                    await _server.SendAsync(reply.Buffer, reply.Buffer.Length, _remoteEndPoint);
                    // Interlocked, because every sender of the relay adds to the same count.
                    Interlocked.Add(ref _relay.byteCount, reply.Buffer.Length);
                }
            }
            catch
            {
            }
        }

        public void Stop()
        {
            // Disposing the socket also ends a receive that is still pending.
            _cancellationTokenSource.Cancel();
            Client.Dispose();
        }
    }
}
