using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GalroBex.Models;
using GalroBex.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalroBex.Tests
{
    /// <summary>
    /// Every test class in the "Agent" collection shares one AgentFixture, so the agent starts
    /// once. Parallel runs are turned off for the whole assembly because the agent holds ports 80
    /// and 443 and its state is static.
    /// </summary>
    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }

    /// <summary>
    /// The server's hub as the tests play it: it records what the agent sends.
    /// </summary>
    public class TestHub : Hub
    {
        /// <summary>
        /// These are static because SignalR makes a new hub instance for each call, so instance
        /// fields would not outlive one call.
        /// </summary>
        public static ConcurrentQueue<(string Method, string Json)> Received = new();
        public static ConcurrentQueue<string> ConnectedTokens = new();

        public override Task OnConnectedAsync()
        {
            ConnectedTokens.Enqueue(Context.GetHttpContext().Request.Query["token"]);
            return base.OnConnectedAsync();
        }

        public void UpdateBandwidthUsage(string json) => Received.Enqueue((nameof(UpdateBandwidthUsage), json));

        public void AddRequestLogs(string json) => Received.Enqueue((nameof(AddRequestLogs), json));

        public void HttpInceptor(string json) => Received.Enqueue((nameof(HttpInceptor), json));
    }

    /// <summary>
    /// A hub on loopback and the agent started against it as Program starts it, once for all
    /// tests; the agent's domain proxy listens on ports 80 and 443.
    /// </summary>
    public class AgentFixture : IAsyncLifetime
    {
        public const string Token = "abcdefghijabcdefghijabcdefghij123";
        /// <summary>
        /// Shared by every test and never cleared, so tests look for an entry with Contains or Any
        /// instead of counting.
        /// </summary>
        public static ConcurrentQueue<string> CertificateCalls = new();
        public WebApplication Server;

        public async Task InitializeAsync()
        {
            Server = await Net.StartWebAsync(app =>
            {
                app.MapHub<TestHub>("/agentHub");
                app.MapGet("/serverip", (HttpContext context) => context.Connection.RemoteIpAddress.MapToIPv4().ToString());
                // One route answers every certificate action with an empty body and records the
                // action with its query. For example, CreateCertificateAsync with
                // ?domains=route.test is recorded as "CreateCertificateAsync?domains=route.test".
                app.MapGet("/domainsslverification/{action}", (string action, HttpRequest request) =>
                {
                    CertificateCalls.Enqueue(action + request.QueryString);
                    return string.Empty;
                });
            }, services => services.AddSignalR());

            // Set before StartSignalRClientAsync, so the server address is in place when the
            // client starts.
            ApplicationSettings.Default.ServerUrl = Net.Url(Server);
            RequestLogService.QueueLogAsync();
            await new SignalRClient().StartSignalRClientAsync(Token, string.Empty, 0, "test", false);
            // Port 80 can open after StartSignalRClientAsync returns. Tests that use the domain
            // proxy rely on this wait of up to 10 seconds.
            Assert.True(await Net.WaitUntil(() => Net.IsListening(80)));
        }

        public async Task DisposeAsync()
        {
            await Server.StopAsync();
        }
    }

    public static class Net
    {
        public static async Task<WebApplication> StartWebAsync(Action<WebApplication> map, Action<IServiceCollection> services = null)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            // Port 0 lets the system pick a free port. Url and Port read the bound address back
            // from app.Urls after StartAsync.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            // Services have to be added before Build, and routes can only be mapped after it.
            services?.Invoke(builder.Services);
            var app = builder.Build();
            map(app);
            await app.StartAsync();
            return app;
        }

        public record Seen(string Method, string PathAndQuery, IPAddress Remote, Dictionary<string, string> Headers, string Body);

        /// <summary>
        /// A local web service that answers every request with the text of answer and records the
        /// requests.
        /// </summary>
        public static async Task<(WebApplication App, ConcurrentQueue<Seen> Requests)> StartTextAsync(Func<Seen, string> answer)
        {
            var requests = new ConcurrentQueue<Seen>();
            var app = await StartWebAsync(web => web.Run(async context =>
            {
                var request = context.Request;
                // The body is read in full before answer runs, so answer can use it. A header with
                // several values becomes one comma-joined string.
                var seen = new Seen(request.Method, request.Path + request.QueryString, context.Connection.RemoteIpAddress.MapToIPv4(),
                    request.Headers.ToDictionary(x => x.Key, x => x.Value.ToString()), await new StreamReader(request.Body).ReadToEndAsync());
                requests.Enqueue(seen);
                await context.Response.WriteAsync(answer(seen));
            }));
            return (app, requests);
        }

        public static Task<(WebApplication App, ConcurrentQueue<Seen> Requests)> StartTextAsync(string text) => StartTextAsync(_ => text);

        public static string Url(WebApplication app) => app.Urls.First();

        public static int Port(WebApplication app) => new Uri(app.Urls.First()).Port;

        /// <summary>
        /// Runs the command in this process through CommandCheckJobAsync instead of sending it over
        /// a hub. The body is UTF-8 bytes, as the server sends it.
        /// </summary>
        public static Task Command(string process, string body, DateTime? date = null, Guid? id = null) =>
            CommandCheckService.CommandCheckJobAsync(new MetaData
            {
                CommandId = id ?? Guid.NewGuid(),
                Process = process,
                Body = Encoding.UTF8.GetBytes(body),
                CommandDate = date ?? DateTime.Now
            });

        /// <summary>
        /// Polls every 100 ms. The condition is checked once more after the deadline, so a change
        /// during the last delay is still seen. A timeout gives false rather than throwing, which
        /// is why callers wrap this in Assert.True.
        /// </summary>
        public static async Task<bool> WaitUntil(Func<bool> condition, int seconds = 10)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(100))
            {
                if (condition())
                {
                    return true;
                }
            }
            return condition();
        }

        /// <summary>
        /// The port is released before it is returned. Whoever uses it binds it afterwards, and
        /// until then nothing listens on it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Any SocketException, such as a refused connection, counts as not listening.
        /// </summary>
        public static bool IsListening(int port)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the raw text and reads until the other side closes or the time is up.
        /// </summary>
        public static async Task<string> RawAsync(int port, params string[] messages)
        {
            // Each message is written and then followed by one read. After the last message,
            // reading goes on until the other side closes or 10 seconds pass. A timeout or
            // IOException ends reading and returns what was read so far.
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port);
            var stream = client.GetStream();
            var answer = new StringBuilder();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var buffer = new byte[65536];
            try
            {
                foreach (string message in messages)
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(message), timeout.Token);
                    // Each message after the first waits for the answer to the one before.
                    int read = await stream.ReadAsync(buffer, timeout.Token);
                    answer.Append(Encoding.ASCII.GetString(buffer, 0, read));
                    // The other side has closed, so the remaining messages are not sent.
                    if (read == 0)
                    {
                        break;
                    }
                }
                for (int read; (read = await stream.ReadAsync(buffer, timeout.Token)) > 0;)
                {
                    answer.Append(Encoding.ASCII.GetString(buffer, 0, read));
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is IOException)
            {
            }
            return answer.ToString();
        }

        /// <summary>
        /// The request line uses the absolute URL form that a proxy expects. Connection: close
        /// makes the other side close, so RawAsync stops before its timeout. Each extra header has
        /// to end with \r\n.
        /// </summary>
        public static string Get(int port, string extraHeaders = "") =>
            $"GET http://127.0.0.1:{port}/ HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\n{extraHeaders}Connection: close\r\n\r\n";
    }
}
