/*
 * Creates TCP sockets, UDP clients and an HTTP handler whose local address is chosen by a fixed
 * priority: first the endpoint stored for a tunnel id in SignalRClient.tunnelsNetwork, then
 * SignalRClient.globalLocalIp, then no bind at all. Binding to an interface address makes outgoing
 * traffic carry that source address, which is what the "from" rules added by
 * DeviceInternetConnection match on.
 */
using GalroBex.Models;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace GalroBex.Services
{
    public class MySocket
    {

        /// <summary>
        /// If binding to the tunnel endpoint fails, the socket is disposed. Then, at most once
        /// every two seconds per id and only while the session still lists that tunnel,
        /// DeviceInternetConnection.Get runs again to rediscover the interface. The current call
        /// does not retry; it falls through to the global or unbound socket.
        /// </summary>
        public static Socket GetSocket(Guid? id = null, AddressFamily? addressFamily = null)
        {

            if (id.HasValue)
            {
                if (SignalRClient.tunnelsNetwork.TryGetValue(id.Value, out var tunnelNetwork))
                {
                    Socket socket = null;
                    try
                    {

                        socket = new Socket(tunnelNetwork.IpEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                        socket.Bind(tunnelNetwork.IpEndPoint);
                        return socket;
                    }
                    catch (Exception ex)
                    {
                        socket?.Dispose();
                        if (tunnelNetwork.LastCheck.AddSeconds(2) < DateTime.Now)
                        {

                            if (SignalRClient.sessionStatus.UserTunnel.TryGetValue(id.Value, out var rPort))
                            {
                                // LastCheck is refreshed and stored before Get runs, so other
                                // failures within the next two seconds skip rediscovery. Get then
                                // overwrites the entry with its own result.
                                tunnelNetwork.LastCheck = DateTime.Now;
                                SignalRClient.tunnelsNetwork.AddOrUpdate(id.Value, tunnelNetwork,
                                                 (key, value) => tunnelNetwork);

                                DeviceInternetConnection.Get(rPort.UserDomainGuidId,rPort.Device);
                            }
                            
                        }

                       
                    }
                }
            }
            if (SignalRClient.globalLocalIp is not null)
            {
                var socket = new Socket(SignalRClient.globalLocalIp.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                socket.Bind(SignalRClient.globalLocalIp);
                return socket;
            }
            else
            {
                // With no local address to bind, the socket uses the requested family. If none is
                // given, it uses the default constructor, which creates a dual-mode IPv6 socket
                // where supported.
                if (addressFamily is not null)
                {
                    var socket = new Socket(addressFamily.Value, SocketType.Stream, ProtocolType.Tcp);
                    return socket;
                }
                else
                {
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    return socket;
                }
            }


           

          

        }


        /// <summary>
        /// Uses the same priority as GetSocket but without rediscovery, so a failed bind to the
        /// tunnel endpoint throws to the caller.
        /// </summary>
        public static UdpClient GetUdpClient(Guid? id = null, AddressFamily? addressFamily = null)
        {

            if (id.HasValue)
            {
                if (SignalRClient.tunnelsNetwork.TryGetValue(id.Value, out var tunnelNetwork))
                {
                    var udpClient = new System.Net.Sockets.UdpClient(tunnelNetwork.IpEndPoint.AddressFamily);
                    udpClient.Client.Bind(tunnelNetwork.IpEndPoint);
                    return udpClient;
                }
            }
            if (SignalRClient.globalLocalIp is not null)
            {
                var udpClient = new System.Net.Sockets.UdpClient(SignalRClient.globalLocalIp.AddressFamily);
                udpClient.Client.Bind(SignalRClient.globalLocalIp);
                return udpClient;
            }
            else
            {
                if (addressFamily is not null)
                {
                    var udpClient = new System.Net.Sockets.UdpClient(addressFamily.Value);
                    return udpClient;
                }
                else
                {
                    var udpClient = new System.Net.Sockets.UdpClient();
                    return udpClient;
                }
            }




        }

        /// <summary>
        /// Connections made by this handler honour only globalLocalIp, never a tunnel id. The
        /// NetworkStream takes ownership of the socket, so disposing the stream closes it.
        /// </summary>
        public static System.Net.Http.SocketsHttpHandler GetHandler()
        {
            var socketsHttpHandler = new System.Net.Http.SocketsHttpHandler
            {
                ConnectCallback = async (context, cancellationToken) =>
                {

                    if (SignalRClient.globalLocalIp is not null)
                    {
                        var socket = new Socket(SignalRClient.globalLocalIp.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                        socket.Bind(SignalRClient.globalLocalIp);
                        await socket.ConnectAsync(context.DnsEndPoint, cancellationToken);
                        return new NetworkStream(socket, true);
                    }
                    else
                    {
                        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                        await socket.ConnectAsync(context.DnsEndPoint, cancellationToken);
                        return new NetworkStream(socket, true);
                    }

                }
            };
            return socketsHttpHandler;
        }
    }
}
