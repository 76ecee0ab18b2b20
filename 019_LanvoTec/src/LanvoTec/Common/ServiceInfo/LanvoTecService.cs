/*
 * Plain data classes that describe a service as a tree: each service holds its names, child
 * services and resource types, and each resource type lists its claim types.
 */
using System.Collections.Generic;

namespace LanvoTec.Common.ServiceInfo
{
    public class LanvoTecService
    {
        public string ServiceName { get; set; }
        public string ClientName { get; set; }
        public string ContainerName { get; set; }
        /// <summary>
        /// Same type as the parent, so services can nest to any depth.
        /// </summary>
        public IEnumerable<LanvoTecService> SubServices { get; set; }
        public IEnumerable<ResourceType> ResourceTypes { get; set; }
    }

    public class ResourceType
    {
        public IEnumerable<ClaimType> ClaimTypes { get; set; }
        public string ResourceName { get; set; }
    }

    public class ClaimType
    {
        public ClaimName ClaimName { get; set; }
        public ClaimRule ClaimRule { get; set; }
        public bool CanBeClaimed { get; set; }
        public bool DefaultClaims { get; set; }
    }
}
