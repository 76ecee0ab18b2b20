/*
 * Two MediatR handlers query the LanvoTec client service about the link. One returns its
 * connection status as given. The other treats any non-default installation id as installed and
 * activated. Both catch every exception, log it and answer false, so a caller cannot tell a
 * negative answer from a failure.
 */
using LanvoTec.Services.DigitalPlaformClient;
using MediatR;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Application.Domain.Link.Queries;

public record GetConnectionStatusQuery: IRequest<bool>;

public class GetConnectionStatusHandler : IRequestHandler<GetConnectionStatusQuery, bool>
{
    private readonly ILanvoTecClientService _lanvoTecClientService;
    private readonly ILogger<GetConnectionStatusHandler> _logger;

    public GetConnectionStatusHandler(ILanvoTecClientService lanvoTecClientService,
                                      ILogger<GetConnectionStatusHandler> logger)
    {
        _lanvoTecClientService = lanvoTecClientService;
        _logger = logger;
    }

    public async Task<bool> Handle(GetConnectionStatusQuery request, CancellationToken cancellationToken)
    {
        try
        {
            // The token is passed on, so a cancellation surfaces as an exception, is caught below
            // and returns false.
            var status = await _lanvoTecClientService.GetConnectionStatus(cancellationToken);
            return status;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Getting connection status from Link.Client failed with error {ErrorMessage}", e.Message);
            return false;
        }
    }
}

public record GetIsInstalledAndActivatedQuery: IRequest<bool>;

public class GetIsInstalledAndActivatedQueryHandler : IRequestHandler<GetIsInstalledAndActivatedQuery, bool>
{
    private readonly ILanvoTecClientService _lanvoTecClientService;
    private readonly ILogger<GetIsInstalledAndActivatedQueryHandler> _logger;

    public GetIsInstalledAndActivatedQueryHandler(ILanvoTecClientService lanvoTecClientService,
                                                  ILogger<GetIsInstalledAndActivatedQueryHandler> logger)
    {
        _lanvoTecClientService = lanvoTecClientService;
        _logger = logger;
    }


    public async Task<bool> Handle(GetIsInstalledAndActivatedQuery request, CancellationToken cancellationToken)
    {
        try
        {
            var id = await _lanvoTecClientService.GetInstallationId(cancellationToken);
            // This compares against the default of the returned id's type, such as 0 or an empty
            // Guid; any other value counts as installed.
            return id != default;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Getting connection status from Link.Client failed with error {ErrorMessage}", e.Message);
            return false;
        }
    }
}
