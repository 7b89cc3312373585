// Part of the server stand-in: the rotating proxy. Agents connect to the first port and wait; a
// proxy user's request on the second port is handed to the newest waiting agent connection as a
// 4-byte little-endian length and the JSON of the target, and the two sockets are then piped.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TunnelServer
{
    public static class RotatingProxy
    {
        // The agent gives up on a waiting connection after 30 seconds.
        private static readonly TimeSpan agentWait = TimeSpan.FromSeconds(25);
        private static readonly LinkedList<(Socket Socket, DateTime Since)> agents = new();

        public static void Start(int agentPort, int userPort)
        {
            _ = AcceptAsync(agentPort, WaitForAgentAsync);
            _ = AcceptAsync(userPort, ServeUserAsync);
        }

        private static async Task AcceptAsync(int port, Func<Socket, Task> serve)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                Socket socket = await listener.AcceptSocketAsync();
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await serve(socket);
                    }
                    catch (Exception)
                    {
                        socket.Dispose();
                    }
                });
            }
        }

        private static async Task WaitForAgentAsync(Socket agent)
        {
            // The agent's deviceId comes first.
            await agent.ReceiveAsync(new byte[1024]);
            lock (agents)
            {
                while (agents.First != null && agents.First.Value.Since + agentWait < DateTime.Now)
                {
                    agents.First.Value.Socket.Dispose();
                    agents.RemoveFirst();
                }
                agents.AddLast((agent, DateTime.Now));
            }
        }

        private static Socket TakeAgent()
        {
            lock (agents)
            {
                var newest = agents.Last;
                if (newest == null || newest.Value.Since + agentWait < DateTime.Now)
                {
                    return null;
                }
                agents.RemoveLast();
                return newest.Value.Socket;
            }
        }

        private static async Task ServeUserAsync(Socket user)
        {
            using (user)
            {
                var buffer = new byte[16384];
                int received = await user.ReceiveAsync(buffer);
                string request = Encoding.UTF8.GetString(buffer, 0, received);
                string[] requestLine = request.Split("\r\n")[0].Split(' ');

                string host;
                int port = 80;
                string firstRequest = null;
                if (requestLine[0] == "CONNECT")
                {
                    int colon = requestLine[1].LastIndexOf(':');
                    host = requestLine[1][..colon].Trim('[', ']');
                    port = int.Parse(requestLine[1][(colon + 1)..]);
                }
                else
                {
                    host = new Uri(requestLine[1]).Host;
                    firstRequest = request;
                }

                using Socket agent = TakeAgent();
                if (agent == null)
                {
                    await user.SendAsync(Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n"));
                    return;
                }

                byte[] model = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    Host = host,
                    Port = port,
                    FistRequestString = firstRequest,
                    UserPass = string.Empty,
                    Ip = ((IPEndPoint)user.RemoteEndPoint).Address.MapToIPv4().ToString()
                });
                await agent.SendAsync(BitConverter.GetBytes(model.Length));
                await agent.SendAsync(model);

                using var userStream = new NetworkStream(user);
                using var agentStream = new NetworkStream(agent);
                await Task.WhenAny(userStream.CopyToAsync(agentStream), agentStream.CopyToAsync(userStream));
            }
        }
    }
}
