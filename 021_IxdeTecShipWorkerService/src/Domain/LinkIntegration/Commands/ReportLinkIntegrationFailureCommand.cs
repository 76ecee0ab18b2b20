/*
 * Reports a link integration failure to shore by truncating the error text, looking up the
 * vessel's id and serial through the dispatcher, and sending all three to the client public API
 * service. The vessel lookup runs before the API call because the report needs both values.
 */
using IxdeTec.Ship.Common.Mediation;
using IxdeTec.Ship.Worker.Service.Domain.LinkIntegration.Queries;
using IxdeTec.Ship.Worker.Service.Services.LinkIntegration;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Worker.Service.Domain.LinkIntegration.Commands;

/// <summary>
/// Command to report a link integration failure to shore.
/// </summary>
public record ReportLinkIntegrationFailureCommand(string ErrorText) : IRequest;

public class ReportLinkIntegrationFailureCommandHandler : IRequestHandler<ReportLinkIntegrationFailureCommand>
{
    private IDispatcher _dispatcher;
    private IClientPublicApiService _clientPublicApiService;
    private ILogger<ReportLinkIntegrationFailureCommandHandler> _logger;

    /// <summary>
    /// Upper bound on the number of characters of error text sent in the failure report.
    /// </summary>
    public const int MaxErrorTextLength = 200;

    public ReportLinkIntegrationFailureCommandHandler(IDispatcher _dispatcher, IClientPublicApiService _clientPublicApiService, ILogger<ReportLinkIntegrationFailureCommandHandler> _logger)
    {
        this._dispatcher = _dispatcher;
        this._clientPublicApiService = _clientPublicApiService;
        this._logger = _logger;
    }

    public async Task Handle(ReportLinkIntegrationFailureCommand request, CancellationToken cancellationToken)
    {
        // A 250-character text keeps only its first 200 characters, and shorter text passes
        // unchanged; a null ErrorText throws at the Length check.
        var errorText = request.ErrorText.Length > MaxErrorTextLength
            ? request.ErrorText.Substring(0, MaxErrorTextLength)
            : request.ErrorText;

        // Goes through the dispatcher, so the vessel row is read by whatever handler serves
        // GetVesselSerialQuery.
        var vesselSerial = await _dispatcher.Send(new GetVesselSerialQuery(), cancellationToken);

        var dto = new LinkIntegrationFailureReportDto(vesselSerial.VesselId, vesselSerial.Serial, errorText);
        var result = await _clientPublicApiService.ReportLinkIntegrationFailureAsync(dto, cancellationToken);

        // A false result is neither logged nor surfaced, since the handler returns no value.
        if (result)
            _logger.LogInformation("[{Service}] Link integration failure reported to shore, ErrorText: {ErrorText}",
                nameof(ReportLinkIntegrationFailureCommandHandler), errorText);
    }
}
