// Stand-in for the service's server, for runs of the agent on this machine. It is not the real
// server: it has the SignalR hub the agent connects to, a door through which a person or a test
// sends the agent commands (POST /command/<Process>), the list of what the agents sent
// (GET /received), /serverip, the certificate endpoints (it issues certificates of its own once it
// has read the validation text from the agent), and the rotating proxy's ports 7000 and 7001.
using System.Collections.Concurrent;
using System.Text;
using Microsoft.AspNetCore.SignalR;
using TunnelServer;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddSignalR(options => options.MaximumReceiveMessageSize = 1024 * 1024);
var app = builder.Build();

app.MapHub<AgentHub>("/agentHub");

app.MapPost("/command/{process}", async (string process, Guid? id, DateTime? date, HttpRequest request, IHubContext<AgentHub> hub) =>
{
    string body = await new StreamReader(request.Body).ReadToEndAsync();
    var command = new
    {
        CommandId = id ?? Guid.NewGuid(),
        Process = process,
        Body = Encoding.UTF8.GetBytes(body),
        CommandDate = date ?? DateTime.Now,
        IsStarted = false
    };
    await hub.Clients.All.SendAsync("Command", command);
    Console.WriteLine($"Sent {process} ({command.CommandId}) to the agents");
    return Results.Text(command.CommandId.ToString());
});

app.MapGet("/received", () => AgentHub.Received.ToArray());

app.MapGet("/serverip", (HttpContext context) => Results.Text(context.Connection.RemoteIpAddress?.MapToIPv4().ToString()));

app.MapGet("/domainsslverification/CreateCertificateAsync", (string token, long domainId, string domains) =>
    Results.Text(CertificateAuthority.CreateOrder(domains.Split(',', StringSplitOptions.RemoveEmptyEntries)), "application/json"));

app.MapGet("/domainsslverification/VerifyDomainsAsync", async (string certificateId) =>
    await CertificateAuthority.VerifyAsync(certificateId) ? Results.Ok("verified") : Results.BadRequest("not verified"));

app.MapGet("/domainsslverification/DownloadCertificate", (string certificateId) =>
    Results.Text(CertificateAuthority.Download(certificateId), "application/json"));

RotatingProxy.Start(7000, 7001);

app.Run();

namespace TunnelServer
{
    public record ReceivedMessage(string Method, string Json, DateTime Date);

    public class AgentHub : Hub
    {
        public static ConcurrentQueue<ReceivedMessage> Received = new();

        public override Task OnConnectedAsync()
        {
            var query = Context.GetHttpContext()?.Request.Query;
            Console.WriteLine($"Agent connected: token={query?["token"]} version={query?["version"]}");
            return base.OnConnectedAsync();
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            Console.WriteLine("Agent disconnected");
            return base.OnDisconnectedAsync(exception);
        }

        public void UpdateBandwidthUsage(string json) => Record(nameof(UpdateBandwidthUsage), json);

        public void AddRequestLogs(string json) => Record(nameof(AddRequestLogs), json);

        public void HttpInceptor(string json) => Record(nameof(HttpInceptor), json);

        private static void Record(string method, string json)
        {
            Received.Enqueue(new ReceivedMessage(method, json, DateTime.Now));
            Console.WriteLine($"{method}: {json}");
        }
    }
}
