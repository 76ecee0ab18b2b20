/*
 * Keeps only live-link notifications whose topic starts with "CarrierDetection" and maps the text
 * after the first dot to a change type. It then republishes each one through MediatR as a
 * CarrierDetectionConfigurationMessage. For deletions the body is taken to be just the id; for
 * every other change type it is deserialized as a full CarrierDetectionInfo. Errors from
 * conversion or from downstream handlers are logged and not rethrown.
 */
using LanvoTec.Data.Common.Json;
using LanvoTec.Client.API.Infrastructure.Messages;
using LanvoTec.Client.API.Model.InstallationInfo;
using MediatR;

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers;

public class CarrierDetectionConfigurationMessagePublisher : INotificationHandler<LiveLinkNotificationMessage>
{
    private readonly IJsonSerializer _jsonSerializer;
    private readonly ILogger<CarrierDetectionConfigurationMessagePublisher> _logger;
    private readonly IMediator _mediator;

    public CarrierDetectionConfigurationMessagePublisher(IMediator mediator, IJsonSerializer jsonSerializer,
        ILogger<CarrierDetectionConfigurationMessagePublisher> logger)
    {
        _logger = logger;
        _mediator = mediator;
        _jsonSerializer = jsonSerializer;
    }

    public async Task Handle(LiveLinkNotificationMessage notification, CancellationToken cancellationToken)
    {
        if (notification?.Topic.StartsWith("CarrierDetection") == false) return;

        // Example: "CarrierDetection.Changed" has its dot at index 16, so topicName is "Changed".
        // If there is no dot, IndexOf returns -1, Substring(0) returns the whole topic, and the
        // type maps to Unknown.
        var index = notification?.Topic.IndexOf('.');
        var topicName = notification?.Topic.Substring(index.Value + 1);

        // Matching is exact and case-sensitive. Any other suffix becomes Unknown but still goes
        // through the deserializing branch below.
        var changeType = topicName switch
        {
            "Created" => ConfigurationChangeType.Added,
            "Changed" => ConfigurationChangeType.Changed,
            "Deleted" => ConfigurationChangeType.Deleted,
            _ => ConfigurationChangeType.Unknown
        };

        try
        {
            if (changeType != ConfigurationChangeType.Deleted)
            {
                var carrierDetectionConfiguration =
                    _jsonSerializer.Deserialize<CarrierDetectionInfo>(notification.Message);

                var carrierDetectionMessage = new CarrierDetectionConfigurationMessage(changeType, carrierDetectionConfiguration);

                await _mediator.Publish(carrierDetectionMessage).ConfigureAwait(false);
            }
            else
            {
                // Guid.Parse throws on a body that is not a GUID. The catch below logs that, and
                // nothing is published.
                var carrierDetectionConfiguration = new CarrierDetectionInfo { Id = Guid.Parse(notification.Message) };

                var carrierDetectionMessage = new CarrierDetectionConfigurationMessage(changeType, carrierDetectionConfiguration);

                await _mediator.Publish(carrierDetectionMessage).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            // Only the exception message is logged; the stack trace is not passed to the logger.
            _logger.LogError("An error occurred while converting carrier detection message: {Error}", e.Message);
        }
    }
}
