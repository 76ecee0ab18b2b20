/*
 * Carries a carrier detection configuration and its change type. For deletions,
 * CarrierDetectionConfigurationMessagePublisher fills in only Configuration.Id.
 */
using LanvoTec.Client.API.Model.InstallationInfo;
using MediatR;

namespace LanvoTec.Client.API.Infrastructure.Messages;

public class CarrierDetectionConfigurationMessage : INotification
{
    public CarrierDetectionConfigurationMessage(ConfigurationChangeType changeType, CarrierDetectionInfo configuration)
    {
        Configuration = configuration;
        ChangeType = changeType;
    }

    public ConfigurationChangeType ChangeType { get; set; }
    public CarrierDetectionInfo Configuration { get; set; }
}
