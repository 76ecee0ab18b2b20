/*
 * Resolves the server base address once through the injected client service and caches it, so
 * later calls return the stored string without another lookup.
 */
using LanvoTec.Services.DigitalPlaformClient;
using System.Threading.Tasks;

namespace IxdeTec.Transmission.Client.Services.Link.LinkConfigurationRetriever;

public class LinkConfigurationRetriever : ILinkConfigurationRetriever
{
    private string _serverBaseAddress;
    private readonly ILanvoTecClientService _dpClientService;

    public LinkConfigurationRetriever(ILanvoTecClientService dpClientService)
    {
        _dpClientService = dpClientService;
    }

    public async Task<string> RetrieveServerAddressAsync()
    {
        if (_serverBaseAddress != null)
            return _serverBaseAddress;
        
        var assumedBaseUrl = await _dpClientService.GetServerUrl("/api/em-transmission-public-api", true);
        // AbsoluteUri gives the full URI string, including scheme and host, which every later call
        // then reuses.
        _serverBaseAddress = assumedBaseUrl.AbsoluteUri;
        return _serverBaseAddress;
    }
}
