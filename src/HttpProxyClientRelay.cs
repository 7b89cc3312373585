/*
 * Runs a local HTTP proxy that accepts client connections, optionally checks Basic proxy
 * credentials and an access control list, then connects to the host named in the request and
 * relays bytes both ways. StartTcpHttpProxyClient stores the port settings, builds any rate
 * limiters and registers the tunnel in the shared session map. It then starts CreateListenerSocket
 * without awaiting it. That method retries binding every three seconds, reporting progress through
 * TunnelStatus in the same map, then hands off to ListenerHandler, which accepts sockets in a loop
 * and runs HandleTCPRequestAsync for each allowed client.
 */
using GalroBex.Models;
using GalroBex.Services;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace GalroBex
{
    /// <summary>
    /// One instance serves one listener port; the fields below are shared by every connection it
    /// accepts, including the same two limiter instances.
    /// </summary>
    public class HttpProxyClientRelay
    {
        /// <summary>
        /// Replaced by the token passed to StartTcpHttpProxyClient; it ends both the bind retry
        /// loop and the accept loop.
        /// </summary>
        private CancellationToken token = new CancellationToken();
        private IPEndPoint _mainEndPont;
        /// <summary>
        /// Running total of bytes relayed in both directions, added to by both copy loops of every
        /// connection.
        /// </summary>
        int byteCount = 0;
        /// <summary>
        /// Bounds each single receive, send or connect step before relaying starts; the relay loops
        /// themselves have no timeout.
        /// </summary>
        private TimeSpan timeout = TimeSpan.FromSeconds(15);
        private Socket listener;
        /// <summary>
        /// Sent to the client once a CONNECT target is reached, so the client can start its
        /// tunneled traffic on the same socket.
        /// </summary>
        private byte[] connectionEstablished = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
        private ClientRelayPort _clientRelayPortMain = null;
        private TcpGlobalRateLimiter _rateLimiterForDownload;
        private TcpGlobalRateLimiter _rateLimiterForUpload;
        /// <summary>
        /// Let the copy loops skip the limiter entirely when no positive limit was configured.
        /// </summary>
        private bool _isRateLimiterForDownload = false;
        private bool _isRateLimiterForUpload = false;

        public async Task StartTcpHttpProxyClient(ClientRelayPort clientRelayPort, CancellationToken cancellationToken)
        {

            // A limit of zero or below means no limiter, and the flag stays false.
            if (clientRelayPort.DownloadRateLimit > 0)
            {
                _rateLimiterForDownload = new TcpGlobalRateLimiter(clientRelayPort.DownloadRateLimit);
                _isRateLimiterForDownload = true;
            }
            if (clientRelayPort.UploadRateLimit > 0)
            {
                _rateLimiterForUpload = new TcpGlobalRateLimiter(clientRelayPort.UploadRateLimit);
                _isRateLimiterForUpload = true;
            }


            _clientRelayPortMain = clientRelayPort;
            token = cancellationToken;

            if (_clientRelayPortMain.ServerIp == "localhost")
            {
                try
                {
                    _clientRelayPortMain.ServerIp = Dns.GetHostAddresses("localhost")[0].ToString();
                }
                catch
                {
                    _clientRelayPortMain.ServerIp = IPAddress.Loopback.ToString();
                }
            }

            // Any host name other than "localhost" makes Parse throw here, before the tunnel is
            // registered.
            _mainEndPont = new(IPAddress.Parse(_clientRelayPortMain.ServerIp), _clientRelayPortMain.ServerListenerPort);

            // Replaces any earlier entry under the same id, so later status updates land on this
            // settings object.
            SignalRClient.sessionStatus.UserTunnel.AddOrUpdate(_clientRelayPortMain.UserDomainGuidId, clientRelayPort, (key, existingVal) =>
            {
                return clientRelayPort;
            });

            // Not awaited: this method returns before the bind succeeds, and bind failures surface
            // only through TunnelStatus.
            _ = CreateListenerSocket();
        }

        private async Task CreateListenerSocket()
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Set on every attempt, so an error code from the previous try is replaced
                    // while retrying.
                    if (SignalRClient.sessionStatus.UserTunnel.TryGetValue(_clientRelayPortMain.UserDomainGuidId, out ClientRelayPort clientRelayPortTemp))
                    {
                        clientRelayPortTemp.TunnelStatus = "Creating";
                    }
                    // The socket of a failed bind is closed before the next try.
                    listener?.Dispose();

                    if (_mainEndPont.AddressFamily == AddressFamily.InterNetworkV6)
                    {

                        listener = new(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);

                        listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);

                        // Turning off IPv6Only makes a dual-mode socket that also accepts IPv4
                        // clients, which then appear as IPv4-mapped addresses.
                        listener.SetSocketOption(
                            SocketOptionLevel.IPv6,
                            SocketOptionName.IPv6Only, false);


                        listener.Bind(_mainEndPont);
                        // Up to 5000 pending connections may queue before being accepted.
                        listener.Listen(5000);
                        break;
                    }
                    else
                    {

                        // The constructor without an address family creates a dual-mode IPv6
                        // socket where the OS supports it, so the accepted remote addresses can
                        // also be IPv4-mapped.
                        listener = new(SocketType.Stream, ProtocolType.Tcp);
                        listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);

                        listener.Bind(_mainEndPont);
                        listener.Listen(5000);
                        break;
                    }
                }
                catch (SocketException socEx)
                {

                    if (SignalRClient.sessionStatus.UserTunnel.TryGetValue(_clientRelayPortMain.UserDomainGuidId, out ClientRelayPort clientRelayPortTemp))
                    {
                        // The enum name of the error, e.g. AddressAlreadyInUse, becomes the
                        // visible status.
                        clientRelayPortTemp.TunnelStatus = socEx.SocketErrorCode.ToString();
                    }

                    // Wait three seconds before the next bind attempt.
                    await Task.Delay(3000);

                }
                catch (Exception)
                {
                    if (SignalRClient.sessionStatus.UserTunnel.TryGetValue(_clientRelayPortMain.UserDomainGuidId, out ClientRelayPort clientRelayPortTemp))
                    {
                        clientRelayPortTemp.TunnelStatus = "Error";
                    }
                    await Task.Delay(3000);
                }

            }
            if (SignalRClient.sessionStatus.UserTunnel.TryGetValue(_clientRelayPortMain.UserDomainGuidId, out ClientRelayPort clientRelayPortLast))
            {
                clientRelayPortLast.TunnelStatus = "OK";
            }
            ListenerHandler();
        }

        private void ListenerHandler()
        {
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {                 
                    // Each accept waits at most 100 seconds; on expiry AcceptAsync throws, the
                    // catch below swallows it and the loop simply waits again, while the linked
                    // token still lets the session token stop it.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(100));
                    using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, token);

                    Socket handler = null;
                    try
                    {
                        handler = await listener.AcceptAsync(linkedCts.Token).ConfigureAwait(false);
                        // Each client runs in its own task so the loop goes straight back to
                        // accepting.
                        _ = Task.Run(async () =>
                        {
                            var ipString = ((IPEndPoint)handler.RemoteEndPoint).Address.ToString().Replace("::ffff:", "");
                       
                            try
                            {
                                // Looked up by listener port and client address; if the lookup
                                // throws, the client is treated as blocked.
                                if (AllowedBlockedIpAdresses.GetIpIsAllowed(this._clientRelayPortMain.ServerListenerPort, ipString) == false)
                                {
                                    handler?.Dispose();
                                    return;
                                }
                            }
                            catch (Exception)
                            {
                                handler?.Dispose();
                                return;
                            }
                            if (handler.Connected)
                            {
                                await HandleTCPRequestAsync(handler, ipString);
                            }
                            else
                            {
                                handler?.Dispose();
                            }
                        });
                    }
                    catch
                    {
                        handler?.Dispose();
                    }
                    finally
                    {
                        cts?.Dispose();
                        linkedCts?.Dispose();
                    }
                }
                // Reached only after cancellation, when the accept loop ends.
                listener?.Dispose();
            }).ConfigureAwait(false);
        }


        /// <summary>
        /// Parses only what the first receive returns (up to 8096 bytes) as the request, then
        /// either rejects, forwards or tunnels, and finally relays until one side stops.
        /// </summary>
        private async Task HandleTCPRequestAsync(Socket socket, string ipString)
        {
            Socket destinationSocket = null;
            // Reassigned to a fresh timeout source for each step that follows.
            CancellationTokenSource cts = new CancellationTokenSource(this.timeout);
            byte[] requestData = new byte[8096];
            // Shared by both copy loops and cancelled only in the finally block, after the relay
            // has ended.
            var receiveCts = new CancellationTokenSource();
            try
            {
                int receivedBytes = await socket.ReceiveAsync(requestData, SocketFlags.None, cts.Token).ConfigureAwait(false);
                cts?.Dispose();
                string requestString = Encoding.UTF8.GetString(requestData, 0, receivedBytes);

                // Credentials are checked before anything else; a failure gets a 407 with a Basic
                // challenge and the connection is closed, so the client must reconnect with the
                // header.
                if (_clientRelayPortMain.BasicAuthentication)
                {
                    if (!IsAuthorized(requestString))
                    {
                        byte[] authRequiredResponse = Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"Secure Area\"\r\nContent-Length: 0\r\n\r\n");
                        cts = new CancellationTokenSource(this.timeout);
                        await socket.SendAsync(authRequiredResponse, cts.Token).ConfigureAwait(false);
                        cts?.Dispose();
                        socket?.Close();
                        socket?.Dispose();
                        return;
                    }
                }

                // Item1 is the host, Item2 an optional port.
                var targetInfo = ExtractTargetHostAndPort(requestString);

                // Used when neither the Host header nor a CONNECT line gives a port.
                int port = 80;

                var urlScheme = "http";

                var targetHost = targetInfo.Item1;

                // The list is enforced only when the global dictionary has entries; an empty
                // dictionary lets every host through.
                bool accessControlListIsOn = SignalRClient.accessControlListDic.Any();

                if (accessControlListIsOn)
                {
                    // Access is decided by host name alone, without the port.
                    var hasAccess = await AccessControlListService
                         .CanBeAccessAsync(_clientRelayPortMain.UserDomainGuidId, targetHost);

                    if (hasAccess == false)
                    {
                        var htmlPage = "<html><body><h1>403 Forbidden</h1><p>Access to this site is denied.</p></body></html>";
                        // Counted in ASCII bytes, matching the ASCII encoding of the whole
                        // response below.
                        var contentLength = Encoding.ASCII.GetByteCount(htmlPage);
                        var forbiddenMessage = $"HTTP/1.1 403 Forbidden\r\n" +
                                              $"Content-Type: text/html; charset=UTF-8\r\n" +
                                              $"Content-Length: {contentLength}\r\n" +
                                              $"\r\n" +
                                              htmlPage;
                        byte[] forbiddenResponse = Encoding.ASCII.GetBytes(forbiddenMessage);
                        cts = new CancellationTokenSource(timeout);
                        await socket.SendAsync(forbiddenResponse, cts.Token).ConfigureAwait(false);
                        cts?.Dispose();
                        socket?.Close();
                        socket?.Dispose();
                        return;
                    }        
                }


                if (targetInfo.Item2.HasValue)
                {
                    port = targetInfo.Item2.Value;
                }

                // JustConnectWithIpv4 asks for an IPv4 socket; otherwise no family is requested.
                if (_clientRelayPortMain.JustConnectWithIpv4)
                {
                    destinationSocket = MySocket.GetSocket(_clientRelayPortMain.UserDomainGuidId, AddressFamily.InterNetwork);
                }
                else
                {
                    destinationSocket = MySocket.GetSocket(_clientRelayPortMain.UserDomainGuidId, null);
                }

                cts = new CancellationTokenSource(timeout);

                // The scheme is only used for the log entry and is chosen by port, so a CONNECT to
                // port 8443 is logged as http.
                if (port == 443)
                {
                    urlScheme = "https";
                }

                // Queued before connecting, so attempts that fail to connect are logged too.
                CommonService.CreateRequestLogAndAddQueue(_clientRelayPortMain.UserDomainGuidId, SignalRClient.ipAddress, urlScheme + "://" + targetHost, ipString, DateTime.Now, SignalRClient.userInfoStatic.AuthTokenName, "HTTP");

                // Connecting by name resolves the host; resolution and connection together must
                // finish within the timeout.
                await destinationSocket.ConnectAsync(targetHost, port, cts.Token).ConfigureAwait(false);
                cts?.Dispose();

                // Plain HTTP requests are forwarded byte for byte, proxy headers included; for
                // CONNECT the request is not forwarded and the client gets the 200 reply instead.
                if (!requestString.StartsWith("CONNECT"))
                {
                    cts = new CancellationTokenSource(timeout);
                    await destinationSocket.SendAsync(requestData.AsMemory(0, receivedBytes), SocketFlags.None, cts.Token).ConfigureAwait(false);
                    cts?.Dispose();
                }
                else
                {
                    cts = new CancellationTokenSource(timeout);
                    await socket.SendAsync(connectionEstablished, cts.Token).ConfigureAwait(false);
                    cts?.Dispose();
                }

                // Both streams own their sockets, so leaving these blocks closes both connections.
                using var sourceStream = new NetworkStream(destinationSocket, ownsSocket: true);
                using (var destinationStream = new NetworkStream(socket, ownsSocket: true))
                {

                    // The relay ends when either direction stops (end of stream or a swallowed
                    // error); leaving the block then closes both sockets, which ends the other
                    // loop's pending read, e.g. a server closing after its response ends the
                    // upload loop too.
                    await Task.WhenAny(
                         CopyToAsyncDownload(sourceStream, destinationStream, 24920, receiveCts.Token),
                     CopyToAsyncUpload(destinationStream, sourceStream, 24920, receiveCts.Token)
                  ).ConfigureAwait(false);

                }
            }
            catch
            {
            }
            finally
            {
                try
                {

                    cts?.Dispose();
                    socket?.Dispose();
                    destinationSocket?.Dispose();
                    // Cancelled only after the sockets are disposed, for any copy still pending.
                    receiveCts?.Cancel();
                    receiveCts?.Dispose();                
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Copies client to target; before each write it waits on the upload limiter with that
        /// chunk's size, and a read of zero bytes or any exception ends the loop without
        /// rethrowing.
        /// </summary>
        private async Task CopyToAsyncUpload(Stream source, Stream destination, int bufferSize, CancellationToken cancellationToken)
        {
            var buffer = new byte[bufferSize];
            int bytesRead;
            try
            {
                while ((bytesRead = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0)
                {

                    if (_isRateLimiterForUpload)
                    {
                        await _rateLimiterForUpload.WaitAsync(bytesRead, cancellationToken);
                    }

                    await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);

                    byteCount += bytesRead;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Same loop as the upload copy, target to client, throttled by the download limiter.
        /// </summary>
        private async Task CopyToAsyncDownload(Stream source, Stream destination, int bufferSize, CancellationToken cancellationToken)
        {
            var buffer = new byte[bufferSize];
            int bytesRead;
            try
            {
                while ((bytesRead = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0)
                {

                    if (_isRateLimiterForDownload)
                    {
                        await _rateLimiterForDownload.WaitAsync(bytesRead, cancellationToken);
                    }

                    await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);

                    byteCount += bytesRead;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Decodes the Base64 token as UTF-8 "user:pass" and compares both halves; a missing
        /// header, invalid Base64 or any other exception yields false.
        /// </summary>
        private bool IsAuthorized(string request)
        {
            try
            {
                string encodedCredentials = ExtractAuthHeader(request);

                if (string.IsNullOrEmpty(encodedCredentials))
                {
                    return false;
                }

                string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(encodedCredentials)).Split(':');

                // Exactly one colon is required, so "a:b:c" gives three parts and is rejected,
                // including any password that contains a colon.
                if (parts.Length != 2)
                {
                    return false;
                }

                string username = parts[0];
                string password = parts[1];

                // Plain ordinal comparison, so both username and password are case-sensitive.
                return username == _clientRelayPortMain.BasicAuthenticationUsername && password == _clientRelayPortMain.BasicAuthenticationPassword;

            }
            catch
            {
                return false;
            }
        }

        static string ExtractAuthHeader(string request)
        {
            // The header name matches case-insensitively anywhere in the received text, and the
            // token runs to the first whitespace.
            Match match = Regex.Match(request, @"proxy-authorization:\s*Basic\s*(\S+)", RegexOptions.IgnoreCase);

            if (match.Success)
            {
                return match.Groups[1].Value.Trim();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Takes host and port from the Host header, falling back to the CONNECT request line when
        /// the header gives no port.
        /// </summary>
        private (string, int?) ExtractTargetHostAndPort(string request)
        {

            // Finds the first "Host: " with exactly one space, case-sensitive; e.g. "Host:
            // example.com:8080\r\n" gives "example.com:8080".
            int startIndex = request.IndexOf("Host: ") + "Host: ".Length;
            int endIndex = request.IndexOf("\r\n", startIndex);
            string targetHost = request.Substring(startIndex, endIndex - startIndex).Trim();
            int? targetPort = null;

            int portIndex = targetHost.IndexOf(':');
            if (portIndex != -1)
            {
                // A non-numeric port leaves the port null, but the host is still cut at the colon.
                if (int.TryParse(targetHost.Substring(portIndex + 1), out int parsedPort))
                {
                    targetPort = parsedPort;
                }
                targetHost = targetHost.Substring(0, portIndex);
            }

            if (targetPort == null)
            {
                // e.g. "CONNECT example.com:443 HTTP/1.1" gives connectHost "example.com:443" and
                // port 443.
                int connectIndex = request.IndexOf("CONNECT ");
                if (connectIndex != -1)
                {
                    connectIndex += "CONNECT ".Length;
                    int spaceIndex = request.IndexOf(" ", connectIndex);
                    string connectHost = request.Substring(connectIndex, spaceIndex - connectIndex).Trim();

                    // The Host value is replaced by the CONNECT host only when it contains a
                    // space.
                    if (targetHost.Contains(" "))
                    {
                        targetHost = connectHost.Split(":")[0];
                    }

                    int connectPortIndex = connectHost.IndexOf(':');
                    if (connectPortIndex != -1)
                    {
                        if (int.TryParse(connectHost.Substring(connectPortIndex + 1), out int parsedPort))
                        {
                            targetPort = parsedPort;
                        }
                    }
                }
            }

            // The port may still be null here, in which case the caller keeps 80.
            return (targetHost, targetPort);
        }
    }
}
