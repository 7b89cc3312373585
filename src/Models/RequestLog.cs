namespace GalroBex.Models
{
    /// <summary>
    /// Queued in SignalRClient.requestLogs and sent to the server in batches of up to 100.
    /// </summary>
    public class RequestLog
    {
        public Guid UserRelayGuidId { get; set; }
        public string ClientIp { get; set; }
        public string Destination { get; set; }
        public string RequestIp { get; set; }
        public DateTime DateTime { get; set; }
        public string TokenName { get; set; }
        public string ProtocolType { get; set; }
    }
}
