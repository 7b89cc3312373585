using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using GalroBex.Models;
using GalroBex.Models.Devices;
using GalroBex.Services;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Xunit;

namespace GalroBex.Tests
{
    /// <summary>
    /// Shares the static agent state with RelayTests, so the two classes must not run in parallel.
    /// </summary>
    [Collection("Agent")]
    public class StartTests
    {
        private readonly AgentFixture fixture;

        public StartTests(AgentFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Runs the built program through dotnet from the given working directory, where
        /// settings.json is read and written.
        /// </summary>
        private static (Process Process, StringBuilder Output) StartAgent(string directory, string arguments)
        {
            var output = new StringBuilder();
            var process = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet", $"\"{typeof(Program).Assembly.Location}\" {arguments}")
                {
                    WorkingDirectory = directory,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                    UseShellExecute = false
                }
            };
            // Output arrives on another thread, so both the writer and Printed lock the builder.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            return (process, output);
        }

        private static bool Printed(StringBuilder output, string text)
        {
            lock (output) return output.ToString().Contains(text);
        }

        [Fact]
        public async Task AgentStartsWithATokenSavesItAndRefusesASecondInstance()
        {
            string directory = Directory.CreateTempSubdirectory().FullName;
            // Only the server URL is written; the agent adds the token itself.
            File.WriteAllText(Path.Combine(directory, "settings.json"), JsonConvert.SerializeObject(new { ServerUrl = Net.Url(fixture.Server) }));
            const string token = "zyxwvutsrqzyxwvutsrqzyxwvutsrq999";

            var first = StartAgent(directory, "authtoken " + token);
            // A null process lets the finally block skip a second agent that was never started.
            var second = (Process: (Process)null, Output: new StringBuilder());
            try
            {
                Assert.True(await Net.WaitUntil(() => TestHub.ConnectedTokens.Contains(token), 30));
                Assert.Contains(token, File.ReadAllText(Path.Combine(directory, "settings.json")));

                // No arguments: the saved token is reused, and it is taken.
                second = StartAgent(directory, string.Empty);
                Assert.True(await Net.WaitUntil(() => Printed(second.Output, "This token is used in another jalvolor application!"), 30));

                // SIGINT takes the agent's normal shutdown path, which prints "Exiting..";
                // Process.Kill would skip it.
                Process.Start("kill", $"-INT {first.Process.Id}").WaitForExit();
                Assert.True(await Net.WaitUntil(() => first.Process.HasExited && Printed(first.Output, "Exiting..")));
            }
            finally
            {
                first.Process.Kill();
                second.Process?.Kill();
            }
        }

        [Fact]
        public async Task NetworkListsTheInterfacesThatAreUp()
        {
            var agent = StartAgent(Directory.CreateTempSubdirectory().FullName, "--network");
            try
            {
                // "lo" is the loopback interface name on Linux.
                Assert.True(await Net.WaitUntil(() => Printed(agent.Output, "NetworkName: lo"), 30));
            }
            finally
            {
                agent.Process.Kill();
            }
        }

        /// <summary>
        /// This machine's link with a default gateway: its gateway and IPv4 address.
        /// </summary>
        public static (string Name, string Gateway, IPAddress Address) DefaultLink()
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces().First(x => x.OperationalStatus == OperationalStatus.Up &&
                x.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork));
            var properties = nic.GetIPProperties();
            return (nic.Name,
                properties.GatewayAddresses.First(g => g.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString(),
                properties.UnicastAddresses.First(u => u.Address.AddressFamily == AddressFamily.InterNetwork).Address);
        }

        [Fact]
        public async Task NetAndIpBindEveryOutgoingRelaySocketToThatAddress()
        {
            var link = DefaultLink();
            var web = await Net.StartTextAsync("hello");
            int proxyPort = Net.FreePort();
            try
            {
                CommonService.SetGlobalIp(link.Name, link.Address.ToString());
                // A link that is not there leaves the address set before in place.
                CommonService.SetGlobalIp("no-such-link", "127.0.0.1");
                // Protocol is sent as the enum name string, which Newtonsoft maps back to
                // eTunnelProtocol.
                await Net.Command("StartRelay", JsonConvert.SerializeObject(new { UserRelayId = "global-ip", UserDomainGuidId = Guid.NewGuid(), Protocol = "HttpProxy", ServerIp = "127.0.0.1", ServerListenerPort = proxyPort }));
                Assert.True(await Net.WaitUntil(() => Net.IsListening(proxyPort)));

                Assert.Contains("hello", await Net.RawAsync(proxyPort, Net.Get(Net.Port(web.App))));
                // The web server sees the link's address rather than loopback, which shows the
                // relay's outgoing socket was bound to it.
                Assert.Equal(link.Address, web.Requests.Single().Remote);
            }
            finally
            {
                // Cleared so later tests connect from the default address.
                SignalRClient.globalLocalIp = null;
                await Net.Command("StopRelay", "global-ip");
                await web.App.StopAsync();
            }
        }

        [Fact]
        public async Task CommandFromTheHubReachesCommandCheckService()
        {
            var hub = fixture.Server.Services.GetRequiredService<IHubContext<TestHub>>();
            string body = JsonConvert.SerializeObject(("hub-device", new UserUsbDevice { UsbDeviceType = "stick", Gateway = "10.9.9.9" }));

            await hub.Clients.All.SendAsync("Command", new MetaData { CommandId = Guid.NewGuid(), Process = "AddOrUpdateDevice", Body = Encoding.UTF8.GetBytes(body), CommandDate = DateTime.Now });

            Assert.True(await Net.WaitUntil(() => SignalRClient.devices.TryGetValue("hub-device", out var device) && device.Gateway == "10.9.9.9"));
        }

        [Fact]
        public async Task StartWithOtherPortsFromTheHubRestartsTheRunningRelay()
        {
            var hub = fixture.Server.Services.GetRequiredService<IHubContext<TestHub>>();
            int first = Net.FreePort(), second = Net.FreePort();
            var now = DateTime.Now;
            // The second start is dated one second later so it is not dropped as older.
            Task Start(int port, DateTime date) => hub.Clients.All.SendAsync("Command", new MetaData
            {
                CommandId = Guid.NewGuid(), Process = "StartRelay", CommandDate = date,
                Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { UserRelayId = "restarted", UserDomainGuidId = Guid.NewGuid(), Protocol = "HttpProxy", ServerIp = "127.0.0.1", ServerListenerPort = port }))
            });

            await Start(first, now);
            Assert.True(await Net.WaitUntil(() => Net.IsListening(first)));
            await Start(second, now.AddSeconds(1));

            // The same UserRelayId with another port replaces the old listener rather than adding
            // a second one.
            Assert.True(await Net.WaitUntil(() => Net.IsListening(second) && !Net.IsListening(first)));
            await Net.Command("StopRelay", "restarted");
        }

        [Fact]
        public async Task CommandIdSeenTwiceRunsOnce()
        {
            var id = Guid.NewGuid();
            // Both commands share one CommandId; only the first may run.
            await Net.Command("AddOrUpdateDevice", JsonConvert.SerializeObject(("twice", new UserUsbDevice { Gateway = "first" })), id: id);
            Assert.True(await Net.WaitUntil(() => SignalRClient.devices.ContainsKey("twice")));

            await Net.Command("AddOrUpdateDevice", JsonConvert.SerializeObject(("twice", new UserUsbDevice { Gateway = "second" })), id: id);
            // A dropped command changes nothing to wait on, so a fixed delay is used.
            await Task.Delay(500);

            Assert.Equal("first", SignalRClient.devices["twice"].Gateway);
        }

        [Fact]
        public async Task StartAndStopOlderThanTheLastOppositeCommandAreDropped()
        {
            int port = Net.FreePort();
            string relay = JsonConvert.SerializeObject(new { UserRelayId = "ordered", UserDomainGuidId = Guid.NewGuid(), Protocol = "HttpProxy", ServerIp = "127.0.0.1", ServerListenerPort = port });
            var now = DateTime.Now;

            await Net.Command("StartRelay", relay, now);
            // A stop dated before the last start is dropped and never recorded under relay id plus
            // process name.
            await Net.Command("StopRelay", "ordered", now.AddMinutes(-1));
            Assert.True(await Net.WaitUntil(() => Net.IsListening(port)));
            Assert.False(CommandCheckService.commandsStartAndStop.ContainsKey("orderedStopRelay"));

            await Net.Command("StopRelay", "ordered", now.AddMinutes(1));
            Assert.True(await Net.WaitUntil(() => !Net.IsListening(port)));

            // This start is later than the first start but earlier than the stop, so it is dropped
            // and the port stays closed.
            await Net.Command("StartRelay", relay, now.AddSeconds(30));
            await Task.Delay(500);
            Assert.False(RelayClientServer.activeRelayServers.ContainsKey("ordered"));
            Assert.False(Net.IsListening(port));
        }
    }
}
