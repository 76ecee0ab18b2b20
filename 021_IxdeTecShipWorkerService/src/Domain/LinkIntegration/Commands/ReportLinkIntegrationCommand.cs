/*
 * Reports a successful link integration to shore through the client public API service and passes
 * its boolean outcome back to the caller. The handler sends only a fixed success report, and it
 * writes a log line only when the service returns true.
 */
using IxdeTec.Ship.Common.Mediation;
using IxdeTec.Ship.Worker.Service.Services.LinkIntegration;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Worker.Service.Domain.LinkIntegration.Commands;

public record ReportLinkIntegrationCommand(Guid LinkInstallationId) : IRequest<bool>;

public class ReportLinkIntegrationCommandHandler : IRequestHandler<ReportLinkIntegrationCommand, bool>
{
    private IClientPublicApiService _clientPublicApiService;
    private ILogger<ReportLinkIntegrationCommandHandler> _logger;

    public ReportLinkIntegrationCommandHandler(IClientPublicApiService _clientPublicApiService, ILogger<ReportLinkIntegrationCommandHandler> _logger)
    {
        this._clientPublicApiService = _clientPublicApiService;
        this._logger = _logger;
    }

    public async Task<bool> Handle(ReportLinkIntegrationCommand request, CancellationToken cancellationToken)
    {
        // The request's LinkInstallationId is not sent to the service; it is used only in the
        // success log, and a false result is returned without any logging.
        var result = await _clientPublicApiService.ReportLinkIntegrationAsync(LinkIntegrationReportDto.Success, cancellationToken);

        if (result)
            _logger.LogInformation("[{Service}] Link integration reported to shore, LinkInstallationId: {LinkInstallationId}",
                nameof(ReportLinkIntegrationCommandHandler), request.LinkInstallationId);

        return result;
    }
}
