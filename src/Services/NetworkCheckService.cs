/*
 * Prints each network interface that is up and, for every IPv4 address on it, whether a request
 * sent from that address reaches the configured server. Each address is probed on its own
 * background task, so result lines can appear after the separators printed by the loop and in any
 * order.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;
using System.Text;

namespace GalroBex.Services
{
    internal class NetworkCheckService
    {
        public static void CheckNetwork()
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    Console.WriteLine("NetworkName: " + nic.Name);
                    foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                    {

                        // A probe that throws, for instance when connect fails, prints nothing for
                        // that address.
                        Task.Run(() =>
                        {
                            try
                            {
                               
                                if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    var publicIp = GetPublicIpUsingSocket(ip.Address);
                                    if (!string.IsNullOrEmpty(publicIp))
                                    {
                                        Console.WriteLine($"--net {nic.Name} --ip {ip.Address}   --> Internet available");
                                    }
                                    else
                                    {
                                        Console.WriteLine($"--net {nic.Name} --ip {ip.Address}");
                                    }

                                    Console.WriteLine(new string('-', 50));
                                }

                            }
                            catch (Exception ex)
                            {

                            }
                        });
                    }
                    Console.WriteLine(new string('-', 50));
                }
            }
        }


        /// <summary>
        /// Binds to localIp so the request leaves from that address, then sends a raw HTTP/1.1 GET
        /// for /serverip to the host and port of ApplicationSettings.Default.ServerUrl. It reads a
        /// single Receive of up to 4096 bytes, so a longer or split response is cut at what that
        /// call returned.
        /// </summary>
        static string GetPublicIpUsingSocket(IPAddress localIp)
        {
            var serverUri = new Uri(ApplicationSettings.Default.ServerUrl);
            var serverHost = serverUri.Host;
            int serverPort = serverUri.Port;

            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            var localEndPoint = new IPEndPoint(localIp, 0);
            socket.Bind(localEndPoint);

            socket.Connect(serverHost, serverPort);

            string httpRequest =
                "GET /serverip HTTP/1.1\r\n" +
                $"Host: {serverHost}\r\n" +
                "Connection: close\r\n\r\n";

            byte[] requestBytes = Encoding.ASCII.GetBytes(httpRequest);
            socket.Send(requestBytes);

            byte[] buffer = new byte[4096];
            int received = socket.Receive(buffer);
            string response = Encoding.ASCII.GetString(buffer, 0, received);

            var ip = ParsePublicIpFromResponse(response);
            return ip;
        }

        /// <summary>
        /// Returns the text after the first blank line (the body), trimmed. With no body it returns
        /// "N/A", which is non-empty and so still prints as available.
        /// </summary>
        static string ParsePublicIpFromResponse(string response)
        {
            var parts = response.Split("\r\n\r\n", StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 1 ? parts[1].Trim() : "N/A";
        }


    }
}
