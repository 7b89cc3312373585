/*
 * Binds a tunnel id to the host network interface that reaches a USB device, so later sockets for
 * that id can be bound to it. For an "adb" device, the MAC read from the device's ARP table
 * selects the host interface. For a "stick" device, the interface whose gateway equals the stored
 * gateway is used. On Linux, a routing table named after the interface and a source rule are added
 * with sudo ip commands run in the background. The result, or a null pair when nothing matched, is
 * stored in SignalRClient.tunnelsNetwork with the current time.
 */
using GalroBex.Models.Devices;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Claims;

namespace GalroBex.Services
{
    public class DeviceInternetConnection
    {

        /// <summary>
        /// The type check ignores case, and any other type goes straight to the null entry. The
        /// first match returns, so one entry is written per call. An exception from adb or the
        /// interface scan ends the call with no entry written.
        /// </summary>
        public static void Get(Guid id , UserUsbDevice device)
        {
            try
            {
                if (device.UsbDeviceType.ToLower() == "adb")
                {

                    NetworkInterfaceInfo usbInterfacesMac = GetTetheringInterfaces(device.CustomDeviceId);
                    // BitConverter.ToString gives hyphen-separated pairs, so lowercasing it
                    // matches the form GetTetheringInterfaces builds: for example,
                    // "aa:bb:cc:dd:ee:ff" from the ARP line becomes "aa-bb-cc-dd-ee-ff".
                    var iface = NetworkInterface.GetAllNetworkInterfaces().Where(x => BitConverter.ToString(x.GetPhysicalAddress().GetAddressBytes()).ToLower() == usbInterfacesMac.MacAddress).ToList();
                    foreach (var nic in iface)
                    {

                        PhysicalAddress macAdr = nic.GetPhysicalAddress();
                        var macString = macAdr.ToString();

                        var mac = BitConverter.ToString(nic.GetPhysicalAddress().GetAddressBytes());
                        // Only the first IPv4 address of the first matching interface is used.
                        foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                        {
                            if (unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                if (OperatingSystem.IsLinux())
                                {
                                var gateway = nic.GetIPProperties().GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

                                string networkName = nic.Name;
                                string ip = gateway?.Address.ToString();
                                string localip = unicast.Address.ToString();
                                // The table name must exist in rt_tables before ip accepts it, so
                                // it is registered first. The two commands then send traffic whose
                                // source is this address out through this interface's gateway
                                // instead of the main default route.
                                AddTableIfNotExists(networkName);

                                Run($"sudo ip route add default via {ip} dev {Quote(nic.Name)} table {Quote(networkName)}");
                                Run($"sudo ip rule add from {localip} table {Quote(networkName)}");
                                }

                                // Port 0 lets the OS pick a free port when MySocket binds to this
                                // endpoint. The timestamp drives MySocket's two-second rediscovery
                                // limit.
                                SignalRClient.tunnelsNetwork.AddOrUpdate(id, (nic, new IPEndPoint(unicast.Address, 0), DateTime.Now),
                                                 (key, value) => (nic, new IPEndPoint(unicast.Address, 0), DateTime.Now));
                                

                                return;
                            }
                        }
                    }
                }
                
                if (device.UsbDeviceType.ToLower() == "stick")
                {
                  var allInterfaces = NetworkInterface.GetAllNetworkInterfaces();

                    foreach (var nic in allInterfaces)
                    {
                        var ipProps = nic.GetIPProperties();
                        var gateways = ipProps.GatewayAddresses;

                        foreach (var gateway in gateways)
                        {
                          
                            if (gateway.Address.ToString() == device.Gateway)
                            {
                                var localIp = ipProps.UnicastAddresses.FirstOrDefault(ip => ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address;

                                if (localIp != null)
                                {
                                    if (OperatingSystem.IsLinux())
                                    {
                                    string networkName = nic.Name;
                                    string ip = gateway.Address.ToString();
                                    string localip = localIp.ToString();

                                    AddTableIfNotExists(networkName);
                                    Run($"sudo ip route add default via {ip} dev {Quote(nic.Name)} table {Quote(networkName)}");
                                    Run($"sudo ip rule add from {localip} table {Quote(networkName)}");
                                    }
                                    SignalRClient.tunnelsNetwork.AddOrUpdate(id, (nic, new IPEndPoint(localIp, 0), DateTime.Now),
                                                                   (key, value) => (nic, new IPEndPoint(localIp, 0), DateTime.Now));

                                    return;
                                }
                            }
                        }
                    }
                }

                // Reached when nothing matched. The null endpoint makes the bind in
                // MySocket.GetSocket throw, so it falls back and may run discovery again.
                SignalRClient.tunnelsNetwork.AddOrUpdate(id, (null, null, DateTime.Now),
                                                                   (key, value) => (null, null, DateTime.Now));

            }
            catch (Exception ex)
            {

            }
        }


        /// <summary>
        /// Registers tableName in rt_tables under the first free id from 200 to 252; for example,
        /// with 200 and 201 taken it appends "202 usb0". Nothing is written if the file is missing,
        /// if a line already ends in a space plus the name, or if all 53 ids are used, in which
        /// case FirstOrDefault yields 0.
        /// </summary>
        public static void AddTableIfNotExists(string tableName)
        {
            string filePath = "/etc/iproute2/rt_tables";

            if (!File.Exists(filePath))
                return;

            var lines = File.ReadAllLines(filePath).ToList();
            if (lines.Any(l => l.Trim().EndsWith(" " + tableName)))
            {
                return;
            }

            // Lines without a numeric first field, such as comments, are dropped, and only ids
            // 200–252 count as used.
            var usedIds = lines
                .Select(line =>
                {
                    var parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && int.TryParse(parts[0], out int id))
                        return id;
                    return (int?)null;
                })
                .Where(id => id.HasValue && id.Value >= 200 && id.Value <= 252)
                .Select(id => id.Value)
                .ToHashSet();

            int newId = Enumerable.Range(200, 53)
                .FirstOrDefault(id => !usedIds.Contains(id));

            if (newId == 0)
                return;

            string newLine = $"{newId} {tableName}";

            File.AppendAllText(filePath, newLine + "\n");
        }


        /// <summary>
        /// Starts bash -c on a thread-pool task and returns at once, before the command runs. Its
        /// output is read and discarded, and any failure is swallowed.
        /// </summary>
        public static void Run(string command)
        {
            Task.Run(() =>
            {
                try
                {
                    using var proc = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "/bin/bash",
                            ArgumentList = { "-c", command },
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    proc.Start();
                    string output = proc.StandardOutput.ReadToEnd();
                    string error = proc.StandardError.ReadToEnd();
                    proc.WaitForExit();
                }
                catch { }
            });
        }


        /// <summary>
        /// Single-quotes value for bash, turning each ' into '\'' to close, escape and reopen the
        /// quote. For example, a'b becomes 'a'\''b', and null becomes ''.
        /// </summary>
        private static string Quote(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }


        /// <summary>
        /// Reads the ARP table of the device with this adb serial and returns one entry's MAC with
        /// colons replaced by hyphens. If no chosen line holds a MAC, this method leaves MacAddress
        /// unset.
        /// </summary>
        private static NetworkInterfaceInfo GetTetheringInterfaces(string serial)
        {
            var result = new NetworkInterfaceInfo();


            var psi = new ProcessStartInfo
            {
                FileName = "adb",
                ArgumentList = { "-s", serial ?? string.Empty, "shell", "cat", "/proc/net/arp" },
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi);
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();

            var lines = output.Split("\n", StringSplitOptions.RemoveEmptyEntries);

            // Fragments are tried in this order, and the first line holding one of them and a
            // non-zero MAC wins, so an rndis entry is preferred over an eth entry.
            string[] possibleInterfaces = new[] { "rndis", "br0", "usb", "eth", "ccmni", "rmnet" };

            string line = string.Empty;
            foreach (var item in possibleInterfaces)
            {
                line = lines.FirstOrDefault(line => line.Contains(item) && !line.Contains("00:00:00:00:00:00"));
                if (!string.IsNullOrEmpty(line))
                    break;
            }

            // Otherwise the first line after the /proc/net/arp header row is used, whatever its
            // interface.
            if (string.IsNullOrEmpty(line) && lines.Length > 1)
            {
                line = lines.Skip(1).FirstOrDefault();
            }

            if (line != null)
            {
                var macRegex = new System.Text.RegularExpressions.Regex(@"([a-f0-9]{2}(:[a-f0-9]{2}){5})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var macMatch = macRegex.Match(line);
                if (macMatch.Success)
                {
                    result.MacAddress = macMatch.Value.Replace(":", "-");
                }
            }
            return result;
        }
    }
}
