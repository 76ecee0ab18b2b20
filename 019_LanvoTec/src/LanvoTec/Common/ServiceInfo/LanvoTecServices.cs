/*
 * Holds a fixed, process-wide catalogue of service descriptions and checks installation claims
 * against it. The static constructor builds the catalogue once, and GetServices reads it. Services
 * nest: a parent can carry sub-services, and GetService walks that tree by dot-joined names. The
 * claim-string parsers and newClaimsOk depend on that walk to find a service from strings shaped
 * like "Service.Resource.Claim" or "Service.Resource". Each resource type lists its accepted claim
 * types with a ClaimRule, which CanServicePartBeClaimed and CanConfigBeClaimed turn into yes/no
 * answers. newClaimsOk runs these checks in a fixed order and returns the first ClaimError it
 * meets, or Ok.
 */
using LanvoTec.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanvoTec.Common.ServiceInfo
{
    using static LanvoTec.Common.ServiceInfo.LanvoTecServiceEnum;

    /// <summary>
    /// Static catalogue of platform services keyed by LanvoTecServiceEnum, plus helpers that
    /// map service names and validate installation claims against each service's resource and claim
    /// rules.
    /// </summary>
    public class LanvoTecServices
    {
        /// <summary>
        /// These constants share names with members of LanvoTecServiceEnum. Inside this class a
        /// bare name resolves to the constant, not to the statically imported enum member. That is
        /// why dictionary keys are written as LanvoTecServiceEnum.X wherever a same-named constant
        /// exists, while GarratoDriveV2Api, which has no constant, can stay bare.
        /// </summary>
        public const string LanvoTec = nameof(LanvoTec);
        public const string GarratoDrive = nameof(GarratoDrive);
        public const string BranoLin = nameof(BranoLin);
        public const string IxdeTec = nameof(IxdeTec);
        public const string Dependencies = nameof(Dependencies);
        public const string GarratoProtect = nameof(GarratoProtect);
        public const string GarratoIxdeTecTransmission = nameof(GarratoIxdeTecTransmission);
        public const string GarratoIxdeTecShipApi = nameof(GarratoIxdeTecShipApi);
        public const string GarratoDorranoOnPrem = nameof(GarratoDorranoOnPrem);

        /// <summary>
        /// Runs once before any static member is used, so every static helper sees the full
        /// catalogue. Dictionary.Add throws on a repeated key, so each enum member can be
        /// registered only once.
        /// </summary>
        static LanvoTecServices()
        {
            // The catalogue is filled in this local and published to Services only at the end, so
            // the field never holds a partly built catalogue.
            var services = new Dictionary<LanvoTecServiceEnum, LanvoTecService>();
            // An entry with empty SubServices and ResourceTypes can still be found by GetService
            // and yields a client name. newClaimsOk rejects any claim on it with
            // ResourceTypeNotRecognized, because no resource can match.
            services.Add(LanvoTecServiceEnum.LanvoTec, new LanvoTecService
            {
                ServiceName = LanvoTecServices.LanvoTec,
                ClientName = "LanvoTec.Client",
                SubServices = Array.Empty<LanvoTecService>(),
                ResourceTypes = Array.Empty<ResourceType>()
            });
            // The parent has no client of its own; GetClientNames drops the null and returns only
            // the Move and Sync clients. Sub-services are found by GetService as
            // "GarratoDrive.Move" and "GarratoDrive.Sync".
            services.Add(GarratoDriveV2Api, new LanvoTecService
            {
                ServiceName = GarratoDrive,
                ClientName = null,
                SubServices = new[] { 
                    new LanvoTecService
                    {
                        // Sub-service names are stored short; the full name exists only during
                        // GetService's walk. A bare "Move" in a claim string therefore never
                        // matches.
                        ServiceName = "Move",
                        ClientName = "GarratoDrive.Move.Client",
                        ContainerName = "dr-move-internal-api",
                        SubServices = Array.Empty<LanvoTecService>(),
                        ResourceTypes = new[] 
                        {  
                            new ResourceType 
                            { 
                                // Both claims are NoRestriction, so CanConfigBeClaimed accepts any
                                // MoveConfig config and CanServicePartBeClaimed allows including
                                // the whole claim at service level.
                                ResourceName = "MoveConfig", 
                                ClaimTypes = new[] 
                                { 
                                    new ClaimType { ClaimName = ClaimName.Source, ClaimRule = ClaimRule.NoRestriction, DefaultClaims = false,  CanBeClaimed = true }, 
                                    new ClaimType { ClaimName = ClaimName.Destination, ClaimRule = ClaimRule.NoRestriction, DefaultClaims = false, CanBeClaimed = true } 
                                }
                            }
                        } 
                    },
                    new LanvoTecService
                    {
                        ServiceName = "Sync",
                        ClientName = "GarratoDrive.Sync.Client",
                        ContainerName = "dr-sync-internal-api",
                        SubServices = Array.Empty<LanvoTecService>(),
                        ResourceTypes = new[] 
                        {  
                            new ResourceType 
                            { 
                                // Source uses OneInstallationPerConfig, so CanConfigBeClaimed
                                // checks other installations' claims before accepting a Source
                                // config. newClaimsOk also refuses a service-level Include of
                                // Source. Destination stays unrestricted.
                                ResourceName = "SyncConfig", 
                                ClaimTypes = new[] 
                                { 
                                    new ClaimType { ClaimName = ClaimName.Source, ClaimRule = ClaimRule.OneInstallationPerConfig, DefaultClaims = false,  CanBeClaimed = true }, 
                                    new ClaimType { ClaimName = ClaimName.Destination, ClaimRule = ClaimRule.NoRestriction, DefaultClaims = false, CanBeClaimed = true } 
                                }
                            }
                        }  
                    }
                }
            });
            // Both resources use OneConfigPerInstallation, so CanConfigBeClaimed fails if this
            // installation already holds an included config for the same claim and resource. A
            // service-level Include of either claim is refused.
            services.Add(LanvoTecServiceEnum.GarratoProtect, new LanvoTecService
            {
                ServiceName = LanvoTecServices.GarratoProtect,
                ContainerName = "dr-protect-internal-api",
                ClientName = "GarratoProtect.Client",
                SubServices = Array.Empty<LanvoTecService>(),
                ResourceTypes = new[] 
                {  
                    new ResourceType
                    {
                        ResourceName = "DnsFilterConfig",
                        ClaimTypes = new[] { new ClaimType { ClaimName = ClaimName.DnsRequest, ClaimRule = ClaimRule.OneConfigPerInstallation, DefaultClaims = false, CanBeClaimed = true } }
                    },
                    new ResourceType
                    {
                        ResourceName = "DnsForwardingConfig",
                        ClaimTypes = new[] { new ClaimType { ClaimName = ClaimName.DnsForwarding, ClaimRule = ClaimRule.OneConfigPerInstallation, DefaultClaims = false, CanBeClaimed = true } }
                    }
                }
            });
            // Registered under its internal name. GetPublicServiceName reports it as BranoLin, and
            // GetInternalServiceName maps BranoLin back to it.
            services.Add(GarratoIdentityManagement, new LanvoTecService
            {
                ServiceName = "GarratoIdentityManagement",
                ContainerName = "dr-identitymanagement-internal-api",
                ClientName = "GarratoIdentityManagement.Client",
                SubServices = Array.Empty<LanvoTecService>(),
                ResourceTypes = new[] { new ResourceType { ResourceName = "IdentityManagementConfig", ClaimTypes = new[] { new ClaimType { ClaimName = ClaimName.UserAuthentication, ClaimRule = ClaimRule.NoRestriction, DefaultClaims = false, CanBeClaimed = true } } } }
            });
            // This is the internal counterpart of GarratoFetch in the name-mapping helpers. Its
            // PutLogs claim allows one config per installation.
            services.Add(GarratoSyslogCollector, new LanvoTecService
            {
                ServiceName = "GarratoSyslogCollector",
                ContainerName = "sc-config-internal-api",
                ClientName = "GarratoSyslogCollector.Client",
                SubServices = Array.Empty<LanvoTecService>(),
                ResourceTypes = new[] { new ResourceType { ResourceName = "SyslogCollectorConfig", ClaimTypes = new[] { new ClaimType { ClaimName = ClaimName.PutLogs, ClaimRule = ClaimRule.OneConfigPerInstallation, DefaultClaims = false, CanBeClaimed = true } } } }
            });
            // Shares the PutLogs claim name with the syslog collector. Claims stay apart because
            // newClaimsOk and CanConfigBeClaimed match on ResourceType as well as ClaimName.
            services.Add(GarratoEventlogCollector, new LanvoTecService
            {
                ServiceName = "GarratoEventlogCollector",
                ContainerName = "ec-config-internal-api",
                ClientName = "GarratoEventlogCollector.Client",
                SubServices = Array.Empty<LanvoTecService>(),
                ResourceTypes = new[] { new ResourceType { ResourceName = "EventlogCollectorConfig", ClaimTypes = new[] { new ClaimType { ClaimName = ClaimName.PutLogs, ClaimRule = ClaimRule.OneConfigPerInstallation, DefaultClaims = false, CanBeClaimed = true } } } }
            });
            // Enumerable.Empty is assigned here where other entries use arrays, so SubServices
            // must be typed as a sequence. The code here only enumerates it.
            services.Add(GarratoEndpointSecurity, new LanvoTecService
            {
                ServiceName = "GarratoEndpointSecurity",
                ContainerName = "es-internal-service-api",
                ClientName = "GarratoEndpointSecurity.Client",
                SubServices = Enumerable.Empty<LanvoTecService>(),
                ResourceTypes = new[] { new ResourceType { ResourceName = "EndpointSecurityConfig", ClaimTypes = new[] { new ClaimType { ClaimName = ClaimName.EsPolicy, ClaimRule = ClaimRule.NoRestriction, DefaultClaims = false, CanBeClaimed = true },
                                                                                                                          new ClaimType { ClaimName = ClaimName.EsTag,    ClaimRule = ClaimRule.NoRestriction, DefaultClaims = false, CanBeClaimed = true } } } }
            });
            services.Add(LanvoTecServiceEnum.GarratoIxdeTecTransmission, new LanvoTecService
            {
                ServiceName = nameof(GarratoIxdeTecTransmission),
                ClientName = "GarratoIxdeTecTransmission.Client",
                SubServices = Array.Empty<LanvoTecService>(),
                ResourceTypes = Array.Empty<ResourceType>()
            });
            services.Add(LanvoTecServiceEnum.GarratoIxdeTecShipApi, new LanvoTecService
            {
                ServiceName = nameof(GarratoIxdeTecShipApi),
                ClientName = "GarratoIxdeTecShipApi.Client",
                SubServices = Array.Empty<LanvoTecService>(),
                ResourceTypes = Array.Empty<ResourceType>()
            });
            services.Add(LanvoTecServiceEnum.IxdeTec, new LanvoTecService
            {
                ServiceName = IxdeTec,
                ClientName = "IxdeTec.Client",
                SubServices = Array.Empty<LanvoTecService>(),
                ResourceTypes = Array.Empty<ResourceType>()
            });
            // Its one resource has an unrestricted AuthenticateUsers claim, so claims on it pass
            // the rule checks at both service and config level.
            services.Add(LanvoTecServiceEnum.GarratoDorranoOnPrem, new LanvoTecService
            {
                ServiceName = nameof(GarratoDorranoOnPrem),
                ClientName = "GarratoDorranoOnPrem.Client",
                SubServices = Array.Empty<LanvoTecService>(),
                ResourceTypes = new[] { new ResourceType { ResourceName = "DorranoOnPremConfig", ClaimTypes = new[] { new ClaimType { ClaimName = ClaimName.AuthenticateUsers, ClaimRule = ClaimRule.NoRestriction, DefaultClaims = false, CanBeClaimed = true } } } }
            });
            // Exposed as IReadOnlyDictionary, and GetServices returns this same instance on every
            // call.
            Services = services;
        }

        #region Client Usage

        /// <summary>
        /// Maps a public name to the name used internally: BranoLin becomes
        /// GarratoIdentityManagement and GarratoFetch becomes GarratoSyslogCollector; others pass
        /// through unchanged.
        /// </summary>
        public static string GetInternalServiceName(string serviceName)
        {
            // Enum.IsDefined with a string needs an exact, case-sensitive member name, so a
            // ServiceName that differs from its enum member name throws here. A null name makes
            // Enum.IsDefined throw ArgumentNullException.
            if (!Enum.IsDefined(typeof(LanvoTecServiceEnum), serviceName))
                throw new ArgumentException("Invalid service name input");
            //Redirect to the IM service for this specific API.
            if (serviceName == GetServiceName(LanvoTecServiceEnum.BranoLin))
                return GetServiceName(GarratoIdentityManagement);

            // This call uses the private enum overload, which returns the member's name text for
            // comparison.
            if (serviceName == GetServiceName(GarratoFetch))
                return GetServiceName(GarratoSyslogCollector);

            return serviceName;
            
        }

        /// <summary>
        /// Reverse of GetInternalServiceName: GarratoIdentityManagement becomes BranoLin,
        /// GarratoSyslogCollector becomes GarratoFetch, and names that are not enum members throw
        /// in the same way.
        /// </summary>
        public static string GetPublicServiceName(string serviceName)
        {
            if (!Enum.IsDefined(typeof(LanvoTecServiceEnum), serviceName))
                throw new ArgumentException("Invalid service name input");

            if (serviceName == GetServiceName(GarratoIdentityManagement))
                return GetServiceName(LanvoTecServiceEnum.BranoLin);

            if (serviceName == GetServiceName(GarratoSyslogCollector))
                return GetServiceName(GarratoFetch);

            return serviceName;
        }

        /// <summary>
        /// Distinct removes the duplicates created by the mapping, e.g. BranoLin and
        /// GarratoIdentityManagement both yield "GarratoIdentityManagement".
        /// </summary>
        public static IEnumerable<string> GetInternalServiceNames()
        {
            // Every name from Enum.GetNames passes the IsDefined check, so this never throws.
            return Enum.GetNames(typeof(LanvoTecServiceEnum)).Select(x => GetInternalServiceName(x)).Distinct();
        }

        /// <summary>
        /// The argument type picks the overload: this one takes an enum member, while the public
        /// GetServiceName(string) parses claim strings.
        /// </summary>
        static string GetServiceName(LanvoTecServiceEnum service) => Enum.GetName(typeof(LanvoTecServiceEnum), service);

        /// <summary>
        /// Expects a dotted name in the form GetService accepts. An unknown name gives an empty
        /// sequence rather than null.
        /// </summary>
        public static IEnumerable<string> GetClientNames(string serviceName)
        {
            var service = GetService(serviceName, GetServices().Values);

            if (service != null)
            {
                var list = new List<string>();
                // The parent's client comes first, then the clients of direct sub-services in
                // declaration order. Deeper levels are not collected.
                list.Add(service.ClientName);
                list.AddRange(service.SubServices.Select(x => x.ClientName));

                return list.Where(x => x != null);
            }

            return Enumerable.Empty<string>();
        }

        #endregion

        #region Services
        /// <summary>
        /// Set once in the static constructor and never reassigned in this class.
        /// </summary>
        private static IReadOnlyDictionary<LanvoTecServiceEnum, LanvoTecService> Services;

        public static IReadOnlyDictionary<LanvoTecServiceEnum, LanvoTecService> GetServices()
        {
            return Services;
        }
        #endregion

        public InstallationClaimDomain GetDefaultClaims(Guid orgUnitId, List<InstallationClaimDomain> claims, List<PermissionDomain> permissions)
        {
            var defaultClaim = new InstallationClaimDomain();

            foreach (var service in Services.Values)
            {
                defaultClaim = GetDefaultClaimForService(orgUnitId, claims, permissions, service, defaultClaim);
            }

            return defaultClaim;
        }

        InstallationClaimDomain GetDefaultClaimForService(Guid orgUnitId, List<InstallationClaimDomain> claims, List<PermissionDomain> permissions, LanvoTecService service, InstallationClaimDomain defaultClaim)
        {
            foreach (var childService in service.SubServices)
            {
                defaultClaim = GetDefaultClaimForService(orgUnitId, claims, permissions, childService, defaultClaim);

            }
            return defaultClaim;
        }


        /// <summary>
        /// Depth-first search where sub-service names are matched with their parents' names joined
        /// by dots, e.g. "GarratoDrive.Sync". The first match in dictionary order wins; null if
        /// none.
        /// </summary>
        public static LanvoTecService GetService(string serviceName, IEnumerable<LanvoTecService> services, string prefix = "")
        {
            // The dot is added only at nested levels, so top-level names match bare and a child
            // matches as "Parent.Child".
            if (prefix.Length > 0)
                prefix += ".";

            foreach (var s in services)
            {
                if (serviceName == prefix + s.ServiceName)
                    return s;

                // Trace for "GarratoDrive.Sync": the top level fails on "GarratoDrive", and the
                // recursion gets prefix "GarratoDrive". It then tries "GarratoDrive.Move" and
                // Move's empty sub-list, and finally matches "GarratoDrive.Sync".
                var sub = GetService(serviceName, s.SubServices, prefix + s.ServiceName);
                if (sub != null)
                    return sub;
            }
            return null;
        }

        /// <summary>
        /// Get ClaimType as specified in the services from claim service singles
        /// </summary>
        public static ClaimType GetClaimType(string claimServiceName)
        {
            // claimServiceName is expected as "Service.Resource.Claim" (service may itself hold
            // dots), e.g. "GarratoDrive.Sync.SyncConfig.Source" gives service "GarratoDrive.Sync",
            // resource "SyncConfig", claim "Source".
            var serviceName = GetServiceName(claimServiceName);
            // serviceName comes from the string overload, so it may be dotted for a sub-service.
            var service = GetService(serviceName, GetServices().Values);
            var resourceName = GetShortResourceName(claimServiceName);
            // The short resource name is compared exactly, including case.
            var resourceTypes = service.ResourceTypes.Where(x => x.ResourceName == resourceName).FirstOrDefault();
            var claimName = GetClaimName(claimServiceName);
            // ClaimName is an enum, so its ToString text is compared with the last segment, e.g.
            // "Source".
            var claimType = resourceTypes.ClaimTypes.Where(x => x.ClaimName.ToString() == claimName).FirstOrDefault();
            return claimType;
        }

        /// <returns>For example "DnsProxy"</returns>
        public static string GetServiceName(string claimServiceName)
        {
            var r = GetLongResourceName(claimServiceName);
            // Strips the resource segment from the long resource name and keeps everything before
            // it. Example: "GarratoDrive.Sync.SyncConfig.Source" gives
            // "GarratoDrive.Sync.SyncConfig", then "GarratoDrive.Sync".
            var s = r.Substring(0, r.LastIndexOf("."));
            return s;
        }
        /// <returns>For example "DnsProxy.DnsProxyConfig"</returns>
        public static string GetLongResourceName(string claimServiceName)
        {
            // Drops only the text after the last dot, the claim name. With no dot, LastIndexOf
            // gives -1 and Substring throws ArgumentOutOfRangeException.
            var s = claimServiceName.Substring(0, claimServiceName.LastIndexOf("."));
            return s;
        }
        /// <returns>For example "DnsProxyConfig"</returns>
        public static string GetShortResourceName(string claimServiceName)
        {
            var r = GetLongResourceName(claimServiceName);
            // The +1 skips the dot. If the long name has no dot, LastIndexOf is -1 and the whole
            // string is returned.
            var s = r.Substring(r.LastIndexOf(".") + 1);
            return s;
        }

        /// <returns>For example "DnsRequest"</returns>
        public static string GetClaimName(string claimServiceName)
        {
            // Returns the text after the last dot. A string with no dot comes back whole, since -1
            // + 1 is 0.
            var r = claimServiceName.Substring(claimServiceName.LastIndexOf(".") + 1);
            return r;
        }

        /// <summary>
        /// Only NoRestriction lets a claim type be included for the whole service. Any other rule
        /// returns false.
        /// </summary>
        public static bool CanServicePartBeClaimed(ClaimType claimType)
        {
            if (claimType.ClaimRule == ClaimRule.NoRestriction)
                return true;

            return false;
        }

        bool IsServiceClaimed(List<InstallationClaimDomain> claims, string resourceType, ClaimName claimName)
        {
            var serviceClaims = claims.Where(x => x.ServiceClaims.Any(y => y.ClaimName == claimName && y.ResourceType == resourceType && y.Include));

            if (serviceClaims.Count() > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Decides whether one config may be claimed for the given installation, judged against the
        /// existing claims. Each ClaimRule has its own branch, and a rule that no branch returns
        /// true for ends at false.
        /// </summary>
        public static bool CanConfigBeClaimed(List<InstallationClaimDomain> claims, string resourceType, ClaimType claimType, Guid configId, Guid installationId)
        {
            if (claimType.ClaimRule == ClaimRule.NoRestriction)
                return true;

            if (claimType.ClaimRule == ClaimRule.OneInstallationPerConfig)
            {
                // Looks for any existing claim that holds this claim name on this resource,
                // included or not. If none exists, the config is free.
                var installationClaims = claims.Where(x => x.ServiceClaims != null && x.ServiceClaims.Any(y => y.ClaimName == claimType.ClaimName && y.ResourceType == resourceType));

                if (installationClaims == null || installationClaims.Count() == 0)
                    return true;

                // An existing claim can block this config in two ways. A service-level Include
                // covers every config except those it explicitly excludes. A service-level exclude
                // still blocks configs it lists as included. Example: if another claim includes
                // SyncConfig Source at service level with no config exclusions, every configId
                // returns false.
                foreach (var claim in claims)
                {
                    var claimedConfig = claim.ServiceClaims.Where(x => x.ClaimName == claimType.ClaimName && x.ResourceType == resourceType && x.Include).FirstOrDefault();
                    if (claimedConfig != null)
                    {
                        if (!claimedConfig.ConfigClaims.Any(x => x.ConfigId == configId && !x.Include))
                            return false;
                    }

                    var claimedConfigs = claim.ServiceClaims.Where(x => x.ClaimName == claimType.ClaimName && x.ResourceType == resourceType && !x.Include).FirstOrDefault();
                    if (claimedConfigs != null)
                    {
                        if (claimedConfigs.ConfigClaims.Any(x => x.ConfigId == configId && x.Include))
                            return false;
                    }

                }

                return true;
            }

            if (claimType.ClaimRule == ClaimRule.OneConfigPerInstallation)
            {
                // Only this installation's claims matter. If any of them already includes a config
                // for the same claim and resource, the branch falls through to false.
                var installationClaims = claims.Where(x => x.InstallationId == installationId && x.ServiceClaims.Any(
                                               y => y.ClaimName == claimType.ClaimName && y.ResourceType == resourceType
                                                    && y.ConfigClaims.Any(z => z.Include)));

                if (installationClaims == null || installationClaims.Count() == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks a new installation claim against the catalogue and the existing claims and
        /// returns the first check that fails. The order of the checks decides which error is
        /// reported when several apply.
        /// </summary>
        public static ClaimError newClaimsOk(InstallationClaimDomain newClaim, List<InstallationClaimDomain> existingClaims)
        {
            // An installation may hold only one claim record, so a matching InstallationId is
            // refused before the contents are examined.
            if (existingClaims.Any(x => x.InstallationId == newClaim.InstallationId))
                return ClaimError.InstallationClaimAlredyExists;

            foreach (var claimService in newClaim.ServiceClaims)
            {
                // ResourceType is expected as "Service.Resource", e.g.
                // "GarratoProtect.DnsFilterConfig"; with no dot, Substring throws.
                var serviceName = claimService.ResourceType.Substring(0, claimService.ResourceType.LastIndexOf("."));

                // The service part may be dotted, e.g. "GarratoDrive.Sync.SyncConfig" gives
                // "GarratoDrive.Sync", which GetService finds among sub-services.
                var registeredService = GetService(serviceName, Services.Values);
                if (registeredService == null)
                    return ClaimError.ServiceTypeNotRecognized;

                var resourceName = claimService.ResourceType.Substring(claimService.ResourceType.LastIndexOf(".") + 1);
                var resource = registeredService.ResourceTypes.Where(x => x.ResourceName == resourceName).FirstOrDefault();
                if (resource == null)
                    return ClaimError.ResourceTypeNotRecognized;

                var claimType = resource.ClaimTypes.Where(x => x.ClaimName == claimService.ClaimName).FirstOrDefault();
                if (claimType == null)
                    return ClaimError.ClaimTypeNotRecognized;

                // Excluding at service level is allowed for any rule; only an Include needs
                // NoRestriction.
                if (claimService.Include && !LanvoTecServices.CanServicePartBeClaimed(claimType))
                    return ClaimError.ClaimTypeCanNotBeClaimedOnServiceLevel;

                // The count includes this entry itself, so a count above one means another entry
                // repeats the same ClaimName and ResourceType.
                if (newClaim.ServiceClaims.Where(x => x.ClaimName == claimService.ClaimName && x.ResourceType == claimService.ResourceType).Count() > 1)
                    return ClaimError.DuplicateServiceClaim;

                // Each config must invert the service-level choice: under an included claim
                // configs can only be excluded, and under an excluded claim they can only be
                // included.
                foreach (var configClaim in claimService.ConfigClaims)
                {
                    if (claimService.Include && configClaim.Include)
                        return ClaimError.ServiceAndConfigCanNotBeIncluded;

                    if (!claimService.Include && !configClaim.Include)
                        return ClaimError.ServiceAndConfigCanNotBeExcluded;

                    // The rule check runs before the duplicate-config check, so a repeated config
                    // that also breaks the rules reports the rule error.
                    if (!LanvoTecServices.CanConfigBeClaimed(existingClaims, claimService.ResourceType, claimType, configClaim.ConfigId, newClaim.InstallationId))
                        return ClaimError.NotPossibleToClaimAccordingToClaimRules;

                    // The count includes this config itself, so a ConfigId listed twice fails on
                    // its first occurrence if no earlier check fails.
                    if (claimService.ConfigClaims.Where(x => x.ConfigId == configClaim.ConfigId).Count() > 1)
                        return ClaimError.ConfigCanNotBeSpecifiedTwice;
                }

            }
            // Reached only when every service claim and each of its configs has passed. A claim
            // with empty ServiceClaims passes straight through.
            return ClaimError.Ok;
        }

    }

}
