/*
 * Plain objects describing an installation's carrier detection setup. An installation holds
 * carrier detection entries keyed by Guid, and each entry points to a provider with a carrier type
 * and an IP and port. The ToString overrides chain, so an entry prints as its provider's name and
 * address.
 */
using System;
using System.Collections.Generic;

namespace LanvoTec.Client.API.Model.InstallationInfo
{
    public class InstallationInfoModel
    {
        public Guid InstallationId { get; set; }

        /// <summary>
        /// Get-only and created empty, so callers fill it with Add or the indexer rather than
        /// assigning a new dictionary.
        /// </summary>
        public Dictionary<Guid, CarrierDetectionInfo> CarrierDetectionInfo { get; } = new();
    }

    public class CarrierDetectionInfo
    {
        public Guid Id { get; set; }

        public Guid OrgUnitId { get; set; }

        public DateTimeOffset Created { get; set; }

        public CarrierDetectionProvider Provider { get; set; } = null!;

        public override string ToString()
        {
            return Provider.ToString();
        }
    }

    public class CarrierDetectionProvider
    {
        public Guid Id { get; set; }

        public Guid Owner { get; set; }

        public string ProviderName { get; set; } = null!;

        public CarrierType CarrierType { get; set; } = null!;

        public IpAndPort IpAndPort { get; set; } = null!;
        
        public override string ToString()
        {
            return $"{ProviderName}: {IpAndPort}";
        }
    }

    public class CarrierType
    {
        public Guid Id { get; set; }

        public string Type { get; set; } = null!;

        public override string ToString()
        {
            return Type;
        }
    }

    public class IpAndPort
    {
        public Guid Id { get; set; }

        public string Ip { get; set; } = null!;

        public int Port { get; set; }

        public override string ToString()
        {
            return $"{Ip}:{Port}";
        }
    }
}
