using System.Collections.Concurrent;

namespace GalroBex.Models
{
    public class SessionStatus
    {
        /// <summary>
        /// Tunnel id to relay. It feeds the console table, and StopRelay removes from it.
        /// </summary>
        public ConcurrentDictionary<Guid, ClientRelayPort> UserTunnel { get; set; } = new();
    }
}
