/*
 * Handles an installation info change by republishing each carrier detection entry as a Changed
 * configuration message, then storing the installation id. Because Change deletes and then adds,
 * entries that are new to the container are also added this way.
 */
using LanvoTec.Client.API.Infrastructure.Messages;
using MediatR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Client.API.Repositories;

namespace LanvoTec.Client.API.HostedServices.CarrierDetection.MessageHandlers
{
  public class InstallationInfoChangedMessageHandler : INotificationHandler<InstallationInfoChangedMessage>
  {
    private readonly IMediator _mediator;
    private readonly InstallationRepository _installationRepository;

    public InstallationInfoChangedMessageHandler(IMediator mediator, InstallationRepository installationRepository)
    {
      _mediator = mediator;
      _installationRepository = installationRepository;
    }
    public async Task Handle(InstallationInfoChangedMessage notification, CancellationToken cancellationToken)
    {
      foreach (var detectionInfo in notification?.InstallationInfo?.CarrierDetectionInfo)
      {
        // Each dictionary value is a configuration. Its Provider Id becomes the container key when
        // the configuration handler parses it.
        var message = new CarrierDetectionConfigurationMessage(ConfigurationChangeType.Changed, detectionInfo.Value);
        // Each publish is awaited in turn, so all entries are applied before the installation id
        // is saved.
        await _mediator.Publish(message);
      }

      await _installationRepository.SetInstallationId(notification.InstallationInfo.InstallationId);
    }
  }
}
