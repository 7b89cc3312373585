/*
 * Turns each domain config model into a YARP cluster and route pair, wraps them in a
 * DomainConfiguration and stores it in YarpService.domainConfigurations under the model's Id. That
 * Id links the cluster, the route and the dictionary entry, and a later model with the same Id
 * replaces the earlier one. A model that throws during conversion is skipped and the rest of the
 * list is still processed. A null list throws out of the method, because the try block wraps only
 * each element.
 */
using GalroBex.Models.YarpModel;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Yarp.ReverseProxy.Configuration;
using System;
using System.Collections.Generic;

namespace GalroBex.Services.Yarp
{
    public class DomainService
    {
        public static void Convert(List<DomainConfigModel> domainConfigModels)
        {
            foreach (var domainConfig in domainConfigModels)
            {
                try
                {
                    // Each cluster has one destination, named destination, at the model's
                    // Destination address. It uses cookie-based session affinity with the
                    // .Jalvolor.Affinity cookie.
                    var clusterModel = new ClusterConfig
                    {
                        ClusterId = domainConfig.Id,
                        SessionAffinity = new SessionAffinityConfig()
                        {
                            Enabled = true,
                            Policy = "Cookie",
                            AffinityKeyName = ".Jalvolor.Affinity",
                        },
                        Destinations = new Dictionary<string, DestinationConfig>(StringComparer.OrdinalIgnoreCase)
                        {
                            { "destination", new DestinationConfig() { Address = domainConfig.Destination } },
                        },
                    };

                    // The route id is a fresh GUID on every call, so converting the same model
                    // twice gives different RouteIds while the ClusterId stays the model's Id.
                    // MaxRequestBodySize -1 lifts the body size limit for this route. The
                    // catch-all pattern matches every path on the listed hosts.
                    var routeModel = new RouteConfig
                    {
                        RouteId = "route" + Guid.NewGuid().ToString(),
                        ClusterId = domainConfig.Id,
                        Transforms = domainConfig.Transforms,
                        MaxRequestBodySize = -1,
                        
                        Match = new RouteMatch
                        {
                            Hosts = domainConfig.Domains,
                            Path = "{**catch-all}"
                        }
                    };

                    var domainConfiguration = new DomainConfiguration();
                    domainConfiguration.Id = domainConfig.Id;
                    domainConfiguration.ClusterConfig = clusterModel;
                    domainConfiguration.RouteConfig = routeModel;

                    YarpService.domainConfigurations.AddOrUpdate(domainConfig.Id, domainConfiguration, (key, existingVal) =>
                    {
                        return domainConfiguration;
                    });
                }
                catch (Exception ep)
                {


                }
            }
        }
    }
}
