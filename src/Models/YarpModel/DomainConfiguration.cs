using Yarp.ReverseProxy.Configuration;

namespace GalroBex.Models.YarpModel
{
    /// <summary>
    /// A YARP route and its cluster, kept together under one id.
    /// </summary>
    public class DomainConfiguration
    {
        public string Id { get; set; }
        public RouteConfig RouteConfig { get; set; }
        public ClusterConfig ClusterConfig { get; set; }
    }
}
