/*
 * Classifies the running site as Dev, Qa or Prod by listing the hosts known to the host service
 * and checking whether either of two fixed IPs appears among them.
 */
using IxdeTec.Transmission.Client.Services.ShipInternal.GarratoHostService;

namespace IxdeTec.Transmission.Client.Services.Environment;

public class EnvironmentResolver : IEnvironmentResolver
{
    private const string _devIp = "192.168.5.241";
    private const string _qaIp = "192.168.5.140";

    private readonly IGarratoHostService _garratoHostService;

    public EnvironmentResolver(IGarratoHostService garratoHostService)
    {
        _garratoHostService = garratoHostService;
    }

    public async Task<DomainEntities.Environment.Environment> ResolveAsync()
    {
        var garratoHosts = await _garratoHostService.ListGarratoHostsAsync();
        var ips = garratoHosts.Select(host => host.Ip);
        // The Dev address is checked first, so a host list holding both fixed IPs resolves to Dev;
        // an empty list, or one with neither IP, falls through to Prod.
        if (ips.Contains(_devIp))
        {
            return DomainEntities.Environment.Environment.Dev;
        }

        if (ips.Contains(_qaIp))
        {
            return DomainEntities.Environment.Environment.Qa;
        }

        return DomainEntities.Environment.Environment.Prod;
    }
}
