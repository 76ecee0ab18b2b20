/*
 * Returns the link's activation code, preferring the value held in the link cache and otherwise
 * asking the server to generate one for this ship, then storing the result in the cache.
 */
using IxdeTec.Transmission.Client.Services.LanvoTec;
using IxdeTec.Transmission.Client.Services.LanvoTec.Dto;
using IxdeTec.Transmission.Client.Services.MemoryCache.Link;
using IxdeTec.Transmission.Client.Services.ShipInternal.ShipService;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Transmission.Client.Services.Link.LinkInstallationDetailsRetriever;

public class LinkInstallationDetailsRetriever : ILinkInstallationDetailsRetriever
{
    private readonly ILinkCache _linkCache;
    private readonly IShipService _shipService;
    private readonly ILanvoTecClientService _dpClientService;
    private readonly ILanvoTecServerService _dpServerService;
    private readonly ILogger<LinkInstallationDetailsRetriever> _logger;

    public LinkInstallationDetailsRetriever(
        ILinkCache linkCache,
        IShipService shipService,
        ILanvoTecClientService dpClientService,
        ILanvoTecServerService dpServerService,
        ILogger<LinkInstallationDetailsRetriever> logger)
    {
        _linkCache = linkCache;
        _shipService = shipService;
        _dpClientService = dpClientService;
        _dpServerService = dpServerService;
        _logger = logger;
    }

    public async Task<string?> GetActivationCodeAsync()
    {
        // Ship info is read before the cache check, so this call runs even when a cached code is
        // returned.
        var shipInfo = await _shipService.GetShipInfoAsync();
        var activationCode = _linkCache.GetActivationCode();

        // On a miss, the vessel id and serial from ship info form the request; if generation
        // throws, the exception propagates and the cache stays empty, so the next call tries
        // again.
        if (activationCode is null)
        {
            activationCode = await _dpServerService.GenerateActivationCodeForLiveLink(
                new GenerateActivationCodeForLiveLinkRequestDto()
                {
                    VesselId = shipInfo.ShipId,
                    SerialId = shipInfo.Serial
                }, CancellationToken.None);

            _linkCache.SetActivationCode(activationCode);
        }

        return activationCode;
    }
}
