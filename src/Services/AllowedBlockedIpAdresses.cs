/*
 * Decides, per listening port, whether a client IP may connect, using network lists held in one
 * shared map. GetIpIsAllowed uses the port's allow list if one exists and otherwise its block
 * list, and hands the membership test to IsIPInRestriction.
 */
using System.Collections.Concurrent;
using System.Net;

namespace GalroBex.Services
{
    public class AllowedBlockedIpAdresses
    {
        /// <summary>
        /// Keyed as port plus "-true" for an allow list and port plus "-false" for a block list,
        /// e.g. "8080-true"; static, so every caller shares it.
        /// </summary>
        public static ConcurrentDictionary<string, List<IPNetwork2>> userIpRestriction = new();
        public static bool GetIpIsAllowed(int port, string ip)
        {
            try
            {
                if (userIpRestriction.TryGetValue(port + "-true", out List<IPNetwork2>? networks))
                {
                    if (IsIPInRestriction(IPAddress.Parse(ip), networks))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (userIpRestriction.TryGetValue(port + "-false", out networks))
                {
                    if (IsIPInRestriction(IPAddress.Parse(ip), networks))
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                // A port with neither key, e.g. 9000, lets every address through.
                return true;
            }
            catch (Exception)
            {
                // An unparsable ip string makes IPAddress.Parse throw, so that address is denied.
                return false;
            }
        }

        public static bool IsIPInRestriction(IPAddress ip, List<IPNetwork2> networks)
        {
            try
            {
                foreach (var network in networks)
                {
                    if (network.Contains(ip))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception)
            {
                // A failure while scanning counts as a match, which denies under a block list but
                // admits under an allow list.
                return true;
            }
        }
    }
}
