using System.Net;

namespace GalroBex.Models.YarpModel
{
    /// <summary>
    /// Each entry is a network range; the flag says how the list applies.
    /// </summary>
    public class IPRestrictionModel
    {
        public List<IPNetwork2> IPAddresses { get; set; }
        public bool IsAllowIpRestriction { get; set; }
    }
}
