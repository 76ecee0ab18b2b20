/*
 * Reacts to live-link notifications whose topic is InstallationChanged by deserializing the
 * message into a ChangeInstallationDto and passing it to
 * InstallationRepository.ChangeInstallation. Every other topic returns at once, since the same
 * notification type also reaches other handlers such as LiveLinkConfigurationPublisher. The
 * repository is resolved from a new DI scope per message, and any failure while deserializing or
 * saving is logged and swallowed, so the notification publisher never sees an exception from this
 * handler.
 */
using LanvoTec.Client.API.Infrastructure.Messages;
using LanvoTec.Client.API.Model;
using LanvoTec.Client.API.Repositories;
using LanvoTec.Data.Common.Json;
using MediatR;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers;

public class InstallationChangedHandler : INotificationHandler<LiveLinkNotificationMessage>
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IJsonSerializer _jsonSerializer;
    private readonly ILogger<InstallationChangedHandler> _logger;

    public InstallationChangedHandler(IServiceProvider serviceProvider, IJsonSerializer jsonSerializer, ILogger<InstallationChangedHandler> logger)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _jsonSerializer = jsonSerializer;
    }

    public async Task Handle(LiveLinkNotificationMessage notification, CancellationToken cancellationToken)
    {
        if (notification.Topic != "InstallationChanged")
        {
            return;
        }
        try
        {
            _logger.LogInformation("Changing installation name and blob storage location");
            var installationChanged = _jsonSerializer.Deserialize<ChangeInstallationDto>(notification.Message);

            using var scope = _serviceProvider.CreateScope();
            var installationRepository = scope.ServiceProvider.GetRequiredService<InstallationRepository>();

            await installationRepository.ChangeInstallation(installationChanged);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Something went wrong when trying to update the installation");
        }
    }
}
