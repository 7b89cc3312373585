using System.Collections.Concurrent;
using GalroBex.Enums.Tunnel;
using GalroBex.Models;
using GalroBex.Models.Devices;
using GalroBex.Services;
using GalroBex.Services.StickRequest;
using Newtonsoft.Json;
using Xunit;

namespace GalroBex.Tests
{
    [Collection("Agent")]
    public class DeviceTests
    {
        /// <summary>
        /// A modem's web page: /login gives a token, /status answers from the queue, then "ok".
        /// </summary>
        private static Task<(Microsoft.AspNetCore.Builder.WebApplication App, ConcurrentQueue<Net.Seen> Requests)> StartModemAsync(ConcurrentQueue<string> statusAnswers) =>
            Net.StartTextAsync(seen => seen.PathAndQuery == "/login" ? "{\"token\":\"t1\"}" : statusAnswers.TryDequeue(out string answer) ? answer : "ok");

        /// <summary>
        /// The login body's placeholder is filled from WebUserName, and $.token is stored as tk to
        /// fill _tk_ in the status header. The status step retries up to 5 times, 50 ms apart,
        /// until it reads "ok".
        /// </summary>
        private static List<UsbDeviceHttpStep> Steps(bool jsonStatus) => new()
        {
            new UsbDeviceHttpStep { Id = Guid.NewGuid(), Order = 1, Method = "POST", Url = "/login", Body = "{\"user\":\"_username_jalvolor_\"}", IsLoginStep = true, StoreResponseValuesJsonPaths = "{\"tk\":\"$.token\"}" },
            new UsbDeviceHttpStep
            {
                Id = Guid.NewGuid(), Order = 2, Method = "GET", Url = "/status", Headers = "{\"X-Token\":\"_tk_\"}",
                ExpectedJsonPath = jsonStatus ? "$.state" : "state", ExpectedIsJsonPath = jsonStatus, ExpectedValue = "ok",
                ExpectedGoUserPasswordStep = jsonStatus ? "login-required" : string.Empty, MaxRetries = 5, RetryDelayMs = 50
            }
        };

        [Fact]
        public async Task ChangeGatewayUsbDeviceRunsItsStepsInOrderWithTheStoredValues()
        {
            // Two "pending" answers and then "ok" make one login and three status calls: four
            // requests in all.
            var modem = await StartModemAsync(new ConcurrentQueue<string>(new[] { "pending", "pending" }));
            var device = new UserUsbDevice { UsbDeviceType = "stick", WebUrl = Net.Url(modem.App), WebUserName = "admin", WebPassword = "pw" };

            // Newtonsoft writes the tuple as Item1 and Item2. The device has to be registered
            // before ChangeGatewayUsbDevice names it, hence the wait.
            await Net.Command("AddOrUpdateDevice", JsonConvert.SerializeObject(("modem-steps", device)));
            Assert.True(await Net.WaitUntil(() => SignalRClient.devices.ContainsKey("modem-steps")));
            await Net.Command("ChangeGatewayUsbDevice", JsonConvert.SerializeObject(("modem-steps", Steps(jsonStatus: false))));

            Assert.True(await Net.WaitUntil(() => modem.Requests.Count == 4));
            // Waiting several retry delays and then counting again shows that nothing was sent
            // after the "ok".
            await Task.Delay(300);
            var requests = modem.Requests.ToList();
            Assert.Equal(4, requests.Count);
            Assert.Equal(("POST", "/login", "{\"user\":\"admin\"}"), (requests[0].Method, requests[0].PathAndQuery, requests[0].Body));
            Assert.All(requests.Skip(1), x => Assert.Equal(("/status", "t1"), (x.PathAndQuery, x.Headers["X-Token"])));
            await modem.App.StopAsync();
        }

        [Fact]
        public async Task LoginStepIsSkippedWhileItsSessionLastsAndRunAgainWhenTheAnswerAsksForIt()
        {
            var statusAnswers = new ConcurrentQueue<string>();
            var modem = await StartModemAsync(statusAnswers);
            var device = new UserUsbDevice { WebUrl = Net.Url(modem.App), WebUserName = "admin", WebPassword = "pw" };
            var executor = new GenericHttpStepExecutor();
            int Logins() => modem.Requests.Count(x => x.PathAndQuery == "/login");

            await executor.ExecuteStepsAsync(device, Steps(jsonStatus: true));
            await executor.ExecuteStepsAsync(device, Steps(jsonStatus: true));
            Assert.Equal(1, Logins());

            // One "login-required" answer sends the executor back to the login step. The last
            // request being /status shows the steps carry on after logging in again.
            statusAnswers.Enqueue("{\"state\":\"login-required\"}");
            await executor.ExecuteStepsAsync(device, Steps(jsonStatus: true));
            Assert.Equal(2, Logins());
            Assert.Equal("/status", modem.Requests.Last().PathAndQuery);
            await modem.App.StopAsync();
        }

        [Fact]
        public async Task EmptyStepSettingsNeitherRepeatAnAnsweredStepNorStartTheStepsAgain()
        {
            var modem = await Net.StartTextAsync("{\"other\":1}");
            var device = new UserUsbDevice { WebUrl = Net.Url(modem.App) };
            var steps = new List<UsbDeviceHttpStep>
            {
                new UsbDeviceHttpStep { Id = Guid.NewGuid(), Order = 1, Method = "GET", Url = "/login", ExtractCookiesFromContent = string.Empty, RetryDelayMs = 50 },
                new UsbDeviceHttpStep { Id = Guid.NewGuid(), Order = 2, Method = "GET", Url = "/status", ExpectedJsonPath = "$.state", ExpectedIsJsonPath = true, ExpectedValue = "ok", ExpectedGoUserPasswordStep = null, MaxRetries = 2, RetryDelayMs = 50 }
            };
            try
            {
                // The 10-second bound fails the test instead of hanging it if the steps loop.
                await new GenericHttpStepExecutor().ExecuteStepsAsync(device, steps).WaitAsync(TimeSpan.FromSeconds(10));

                // No answer has $.state, so MaxRetries 2 gives exactly two /status calls. /login
                // appears only once.
                Assert.Equal(new[] { "/login", "/status", "/status" }, modem.Requests.Select(x => x.PathAndQuery));
            }
            finally
            {
                await modem.App.StopAsync();
            }
        }

        [Fact]
        public async Task ToggleAirPlaneModeTurnsItOnThenOffForThatPhone()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the test output folder to the one that holds stubs/adb. If no parent
            // has it, GetDirectoryName reaches null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(root, "stubs", "adb")))
            {
                root = Path.GetDirectoryName(root);
            }
            string log = Path.Combine(Directory.CreateTempSubdirectory().FullName, "adb.log");
            string path = Environment.GetEnvironmentVariable("PATH");
            // The stub folder goes first, so the agent's adb call finds the stub. It is joined
            // with ':' as PATH is on Unix.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "adb") + ":" + path);
            // The test expects the stub to write one line to this file for each call, holding that
            // call's arguments.
            Environment.SetEnvironmentVariable("ADB_STUB_LOG", log);
            try
            {
                await Net.Command("ToggleAirPlaneModeForDevice", "PHONE-42");

                Assert.True(await Net.WaitUntil(() => File.Exists(log) && File.ReadAllLines(log).Length == 2));
                Assert.Equal(new[] { "-s PHONE-42 shell cmd connectivity airplane-mode enable", "-s PHONE-42 shell cmd connectivity airplane-mode disable" }, File.ReadAllLines(log));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public async Task RelayThroughAStickLeavesFromThatLinksAddress()
        {
            var link = StartTests.DefaultLink();
            var web = await Net.StartTextAsync("hello-stick");
            var relay = new ClientRelayPort
            {
                UserRelayId = "stick-relay", UserDomainGuidId = Guid.NewGuid(), Protocol = eTunnelProtocol.HttpProxy, ServerIp = "127.0.0.1", ServerListenerPort = Net.FreePort(),
                Device = new UserUsbDevice { UsbDeviceType = "stick", Gateway = link.Gateway }
            };

            await Net.Command("StartRelay", JsonConvert.SerializeObject(relay));
            Assert.True(await Net.WaitUntil(() => Net.IsListening(relay.ServerListenerPort)));

            Assert.Contains("hello-stick", await Net.RawAsync(relay.ServerListenerPort, Net.Get(Net.Port(web.App))));
            // The web service seeing the link's address as the sender shows the relay's outgoing
            // connection left from that link.
            Assert.Equal(link.Address, web.Requests.Single().Remote);
            await Net.Command("StopRelay", "stick-relay");
            await web.App.StopAsync();
        }
    }
}
