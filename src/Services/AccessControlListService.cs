using System.Net;

namespace GalroBex.Services
{
    public class AccessControlListService
    {
        /// <summary>
        /// No list for the tunnel: allowed. An allow list: allowed when the host matches an entry.
        /// A block list: allowed when it matches none.
        /// </summary>
        public static async Task<bool> CanBeAccessAsync(Guid tunnelId, string host)
        {
            if (!SignalRClient.accessControlListDic.TryGetValue(tunnelId, out var accessControlList))
            {
                return true;
            }

            bool matches = await MatchesAsync(accessControlList.Entries, host);
            return accessControlList.IsAllowList ? matches : !matches;
        }

        /// <summary>
        /// An entry matches the host itself and its subdomains or, written as an address or CIDR,
        /// any address the host resolves to.
        /// </summary>
        private static async Task<bool> MatchesAsync(List<string> entries, string host)
        {
            host = host.Trim().TrimEnd('.').ToLowerInvariant();
            IPAddress[] addresses = null;

            foreach (var item in entries)
            {
                string entry = item.Trim().TrimEnd('.').ToLowerInvariant();
                bool isAddress = IPAddress.TryParse(entry, out IPAddress entryAddress);

                if (isAddress || entry.Contains('/'))
                {
                    addresses ??= await ResolveAsync(host);
                    if (addresses.Any(address => isAddress ? address.Equals(entryAddress) : IPNetwork2.TryParse(entry, out IPNetwork2 network) && network.Contains(address)))
                    {
                        return true;
                    }
                }
                else if (host == entry || host.EndsWith("." + entry))
                {
                    return true;
                }
            }

            return false;
        }

        private static async Task<IPAddress[]> ResolveAsync(string host)
        {
            if (IPAddress.TryParse(host.Trim('[', ']'), out IPAddress address))
            {
                return new[] { address };
            }

            try
            {
                return await Dns.GetHostAddressesAsync(host);
            }
            catch
            {
                return Array.Empty<IPAddress>();
            }
        }
    }
}
