using GalroBex.Enums.Tunnel;
using GalroBex.Models.Devices;

namespace GalroBex.Models
{
    /// <summary>
    /// One relay as the server describes it in StartRelay. ServerIp and ServerListenerPort are
    /// where a local relay listens (or, for a rotating relay, ServerIp, ServerIPv6, ServerDomain
    /// and ServerPort are the server to connect to); LocalIp and Port are the local service.
    /// </summary>
    public class ClientRelayPort
    {
        public string UserRelayId { get; set; }
        public Guid UserDomainGuidId { get; set; }
        public eTunnelProtocol Protocol { get; set; }
        public string ServerIp { get; set; }
        public string ServerIPv6 { get; set; }
        public string ServerDomain { get; set; }
        public int ServerPort { get; set; }
        public int ServerListenerPort { get; set; }
        public string LocalIp { get; set; }
        public int Port { get; set; }
        public bool JustConnectWithIpv4 { get; set; }
        public bool BasicAuthentication { get; set; }
        public string BasicAuthenticationUsername { get; set; }
        public string BasicAuthenticationPassword { get; set; }
        // Bytes per second; 0 or less is unlimited.
        public long DownloadRateLimit { get; set; }
        public long UploadRateLimit { get; set; }
        public UserUsbDevice Device { get; set; }
        public DateTime StartedTime { get; set; }
        public string TunnelStatus { get; set; }
        public long Ping { get; set; }
    }
}
