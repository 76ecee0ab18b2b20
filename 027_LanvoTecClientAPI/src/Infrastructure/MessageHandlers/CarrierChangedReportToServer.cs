/*
 * Handles the same carrier-changed notification by forwarding the provider id to
 * ICarrierDetectionReporter. It adds a reason text only when no provider was identified.
 */
using LanvoTec.Client.API.HostedServices.CarrierDetection.Services;
using LanvoTec.Client.API.Infrastructure.Messages;
using MediatR;

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers;

public class CarrierChangedReportToServer : INotificationHandler<CarrierChangedMessage>
{
    private readonly ICarrierDetectionReporter _carrierDetectionReporter;
    private readonly ILogger<CarrierChangedReportToServer> _logger;


    public CarrierChangedReportToServer(ICarrierDetectionReporter carrierDetectionReporter,
        ILogger<CarrierChangedReportToServer> logger)
    {
        _carrierDetectionReporter = carrierDetectionReporter;
        _logger = logger;
    }

    public async Task Handle(CarrierChangedMessage notification, CancellationToken cancellationToken)
    {
        _logger.LogDebug("Handling carrier changed message; Report to server.");

        // A ProviderId equal to default(Guid) is reported with the reason "Unknown provider". Any
        // other id is reported with an empty reason.
        var reason = notification.ProviderId == default ? "Unknown provider" : string.Empty;

        await _carrierDetectionReporter.ReportCarrier(notification.ProviderId, reason);
    }
}
