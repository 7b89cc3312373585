namespace GalroBex.Models.YarpModel
{
    /// <summary>
    /// A user's domain: its hosts, the local destination they are routed to, and the rules for
    /// them, as the server sends it in AddDomainConfiguration and UserInfo.
    /// </summary>
    public class DomainConfigModel
    {
        public string Id { get; set; }
        public long? DomainId { get; set; }
        public Guid UserRelayGuidId { get; set; }
        public List<string> Domains { get; set; } = new();
        public string Destination { get; set; }
        public List<Dictionary<string, string>> Transforms { get; set; }
        public bool IsFreeUser { get; set; }
        public bool IsHttps { get; set; }
        public DomainCertificate DomainCertificate { get; set; }
        public bool BasicAuthentication { get; set; }
        public string BasicAuthenticationUsername { get; set; }
        public string BasicAuthenticationPassword { get; set; }
        public List<string> IPAddress { get; set; }
        public bool IsAllowIpRestriction { get; set; }
    }

    public class DomainCertificate
    {
        public string Id { get; set; }
        public DateTime ExpireDate { get; set; }
    }
}
