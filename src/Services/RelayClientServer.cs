using System.Collections.Concurrent;
using GalroBex.Models;

namespace GalroBex.Services
{
    public class RelayClientServer
    {
        /// <summary>
        /// Relay id (UserRelayId) to the running relay and the source that stops it.
        /// </summary>
        public static ConcurrentDictionary<string, Tuple<ClientRelayPort, CancellationTokenSource>> activeRelayServers = new();
    }
}
