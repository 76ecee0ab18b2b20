/*
 * Fetches all access client configurations from the remote config service and returns them as a
 * flat sequence, logging and rethrowing any failure.
 */
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.Logging;
using Dorrano.Identity.Shared.Dtos;

namespace BranoLin.Client.Common.Services;

public class ConfigurationService : IConfigurationService
{
    private readonly ILanvoTecClientService _lanvoTecClientService;
    private readonly ILogger<IConfigurationService> _logger;

    public ConfigurationService(ILanvoTecClientService _lanvoTecClientService, ILogger<IConfigurationService> _logger)
    {
        this._lanvoTecClientService = _lanvoTecClientService;
        this._logger = _logger;
    }
    
    public async Task<IEnumerable<AccessClientConfig>> GetConfiguration(CancellationToken cancellationToken)
    {
        try
        {
            // The service returns the configs as a dictionary keyed by Guid.
            var clientConfig = await _lanvoTecClientService.GetConfigs<Dictionary<Guid,AccessClientConfig>>("GarratoDorranoOnPrem");
            // Only the values are returned, so callers lose the dictionary keys and must rely on
            // each record's own `Id`.
            return clientConfig.Values;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred while parsing configuration from server; Error message {ErrorMessage}", e.Message);
            // A bare `throw` keeps the original stack trace, so callers still see the failure
            // after it is logged.
            throw;
        }
    }
}
