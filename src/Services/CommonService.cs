/*
 * Holds shared network helpers: choosing how to reach the server, pinning a local address, queuing
 * request logs and building an error page. SelectConnection pings the IPv4 address, the IPv6
 * address and the hostname together through SendPing and takes the first success in that fixed
 * order. SetGlobalIp stores a chosen interface and address in SignalRClient statics.
 * CreateRequestLogAndAddQueue pushes a RequestLog onto SignalRClient's queue.
 * CreateHttpResponseForSocketException turns a failed upstream connect into a raw HTTP 500
 * response.
 */
using System.Text;
using GalroBex.Enums;
using GalroBex.Models;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Linq;
using GalroBex.Models.Devices;
using GalroBex.Services.StickRequest;

namespace GalroBex.Services
{
    public class CommonService
    {
        /// <summary>
        /// Static, so all callers share a single instance and its connections.
        /// </summary>
        public static HttpClient client = new HttpClient();

        /// <summary>
        /// Returns whether the ping succeeded, the reply's address family and the inputs unchanged,
        /// so a caller running several pings can tell which target answered.
        /// </summary>
        public static async Task<(bool, AddressFamily, ConnectionType, string)> SendPing(string serverIp, ConnectionType connectionType)
        {
            // A null or empty target fails at once without sending anything.
            if (!string.IsNullOrEmpty(serverIp))
            {
                try
                {

                    PingReply latency;

                    using Ping ping = new();
                    // 5000 ms timeout; a timeout gives a non-success status rather than an
                    // exception.
                    latency = await ping.SendPingAsync(serverIp, 5000).ConfigureAwait(false);

                    return (latency.Status == IPStatus.Success, latency.Address.AddressFamily, connectionType, serverIp);
                }
                catch { }

            }
            // Reached on empty input or on any exception, such as a hostname that cannot be
            // resolved; the family defaults to InterNetwork.
            return (false, AddressFamily.InterNetwork, connectionType, serverIp);
        }

        public static async Task<(AddressFamily, ConnectionType, string)> SelectConnection(string serverIpV4, string serverIpV6, string hostname)
        {
            Task<(bool, AddressFamily, ConnectionType, string)>[] tasks =
            {
                 SendPing(serverIpV4, ConnectionType.Ipv4),
                 SendPing(serverIpV6, ConnectionType.Ipv6),
                 SendPing(hostname, ConnectionType.Hostname)
             };

            // WhenAll waits for all three pings, which run in parallel with up to 5 s each, and
            // returns the results in array order. IPv4 therefore wins over IPv6, and IPv6 over the
            // hostname, even if a later one answered first. For example, if IPv4 times out and
            // both others succeed, IPv6 is chosen.
            foreach ((bool, AddressFamily, ConnectionType, string) completedTask in await Task.WhenAll(tasks))
            {
                if (completedTask.Item1)
                {
                    return (completedTask.Item2, completedTask.Item3, completedTask.Item4);
                }
            }

            // No target answered, so the result falls back to IPv4 with the given IPv4 address,
            // which may itself be empty.
            return (AddressFamily.InterNetwork, ConnectionType.Ipv4, serverIpV4);
        }

        public static void SetGlobalIp(string net, string ip)
        {
            // The interface is matched by its exact Name, and the first one that is up is used.
            NetworkInterface? selectedNetworkInterface = NetworkInterface.GetAllNetworkInterfaces().Where(x => x.Name == net && x.OperationalStatus == OperationalStatus.Up).FirstOrDefault();
            // The interface must be up and the address must equal one of its unicast addresses.
            // Otherwise nothing is assigned and any earlier global values stay in place.
            UnicastIPAddressInformation? unicastIPAddress = selectedNetworkInterface?.GetIPProperties().UnicastAddresses.Where(x => IPAddress.TryParse(ip, out IPAddress? ipAddress) && ipAddress.AddressFamily == x.Address.AddressFamily && x.Address.Equals(ipAddress)).FirstOrDefault();

            if (unicastIPAddress != null)
            {
                // Port 0 leaves the choice of port to the system when this endpoint is used for a
                // bind.
                SignalRClient.globalLocalIp = new IPEndPoint(unicastIPAddress.Address, 0);
                // Address and interface are set together, so both refer to the same adapter.
                SignalRClient.globalLocalNetworkInterface = selectedNetworkInterface;
            }
        }

        /// <summary>
        /// Only builds the record and enqueues it; nothing here sends it.
        /// </summary>
        public static void CreateRequestLogAndAddQueue(Guid guidId, string clientIp, string destination, string requestIp, DateTime dateTime, string token, string protocolType)
        {
            RequestLog request = new()
            {
                ClientIp = clientIp,
                Destination = destination,
                RequestIp = requestIp,
                DateTime = dateTime,
                UserRelayGuidId = guidId,
                TokenName = token,
                ProtocolType = protocolType
            };

            SignalRClient.requestLogs.Enqueue(request);
        }

        public static byte[] CreateHttpResponseForSocketException(SocketException socketException, ClientRelayPort _clientRelayPort)
        {
            // In this verbatim interpolated string, CSS braces are doubled so they are not read as
            // placeholders, and quotes are doubled. The socket error code, its message and the
            // relay's LocalIp and Port are inserted into the page.
            string response = @$"<!DOCTYPE html>
<html lang=""en"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <title>Jalvolor Error</title>
    <style>
        /* Global Styling */
        body {{
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
            background-color: #f4f6f9;
            margin: 0;
            padding: 0;
            display: flex;
            justify-content: center;
            align-items: center;
            height: 100vh;
            color: #333;
        }}

        .container {{
            width: 90%;
            max-width: 700px;
            background-color: #ffffff;
            padding: 20px;
            border-radius: 10px;
            box-shadow: 0 10px 25px rgba(0, 0, 0, 0.1);
            text-align: center;
        }}

        h1 {{
            color: #d9534f;
            font-size: 28px;
            margin-bottom: 20px;
        }}

        .error-box {{
            background-color: #fbeaea;
            border: 1px solid #d9534f;
            padding: 15px;
            margin-bottom: 30px;
            color: #a94442;
            border-radius: 5px;
        }}

        .error-box pre {{
            background-color: #f9f9f9;
            padding: 15px;
            border-radius: 5px;
            font-family: 'Courier New', Courier, monospace;
            font-size: 14px;
            overflow-x: auto;
            text-align: left;
        }}

        .info-box {{
            text-align: left;
            margin-top: 20px;
        }}

        .info-box h2 {{
            font-size: 18px;
            color: #5a5a5a;
            margin-bottom: 10px;
        }}

        .info-box p {{
            margin-bottom: 15px;
        }}

        .info-box a {{
            color: #337ab7;
            text-decoration: none;
            font-weight: bold;
        }}

        .info-box a:hover {{
            text-decoration: underline;
        }}

        .footer {{
            font-size: 14px;
            color: #888;
            margin-top: 30px;
            border-top: 1px solid #e0e0e0;
            padding-top: 20px;
            text-align: center;
        }}

        .logo img {{
            width: 120px;
            margin-bottom: 20px;
        }}

        .btn {{
            background-color: #337ab7;
            color: #fff;
            padding: 10px 20px;
            text-decoration: none;
            border-radius: 5px;
            font-size: 16px;
            margin-top: 20px;
            display: inline-block;
            transition: background-color 0.3s ease;
        }}

        .btn:hover {{
            background-color: #286090;
        }}

        /* Responsive Styling */
        @media (max-width: 600px) {{
            h1 {{
                font-size: 24px;
            }}

            .container {{
                padding: 15px;
            }}

            .error-box pre {{
                font-size: 12px;
            }}

            .btn {{
                padding: 8px 15px;
                font-size: 14px;
            }}
        }}

    </style>
</head>
<body>

    <div class=""container"">
        <div class=""logo"">
            <img src=""https://tunnelvendor.example/homepage/logoblue.png"" alt=""Jalvolor Logo"">
        </div>
        <h1>{socketException.SocketErrorCode}</h1>
        <div class=""error-box"">
            <p>Traffic was successfully tunneled to the Jalvolor agent, but the agent failed to establish a connection to the upstream service at <strong>{_clientRelayPort.LocalIp}:{_clientRelayPort.Port}</strong>. The error encountered was:</p>
            <pre>{socketException.Message}</pre>
        </div>

        <div class=""info-box"">
            <h2>If you're the developer of this page:</h2>
            <p>Make sure a web service is running on <strong>{_clientRelayPort.LocalIp}:{_clientRelayPort.Port}</strong>. You can test this by opening the address in a browser or using cURL to ensure the correct response is returned.</p>
            <p>For more details, check the <a href=""https://tunnelvendor.example/documents"">Jalvolor documentation</a>.</p>

            <h2>If you're a visitor of this page:</h2>
            <p>Please wait a few minutes and <a href="""">refresh the page</a>. If the issue persists, contact the developer of this page for further assistance.</p>
        </div>

        <div class=""footer"">
            <p>&copy; Jalvolor. All rights reserved.</p>
        </div>
    </div>

</body>
</html>
";

            // The status line and headers are written by hand, each ending in CRLF, so the bytes
            // can be sent straight onto a raw socket.
            string statusLine = "HTTP/1.1 500 Internal Server Error\r\n";
            // Content-Length counts UTF-8 bytes rather than characters, so non-ASCII text in an
            // exception message still gives the right length. Connection: close tells the client
            // not to reuse the connection, and the lone CRLF at the end closes the header block.
            string headers = $"Content-Type: text/html; charset=UTF-8\r\n" +
                                $"Content-Length: {Encoding.UTF8.GetByteCount(response)}\r\n" +
                                $"Connection: close\r\n" +
                                $"\r\n";
            var http = statusLine + headers + response;

            // Headers and body use the same UTF-8 encoding that was used to compute the length, so
            // the two agree.
            return Encoding.UTF8.GetBytes(http);
        }

    }
}
