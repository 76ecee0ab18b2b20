/*
 * Handles an UpdatesAvailableMessage by logging it and calling SetUpdatesAvailable on the injected
 * UpdateSynchronizer, then completing synchronously; no update is downloaded or installed here,
 * and the message's contents are not read.
 */
using LanvoTec.Client.API.Infrastructure.Messages;
using MediatR;
using Microsoft.Extensions.Logging;
using LanvoTec.Client.API.HostedServices.UpdateServices;

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers;

public class UpdatesAvailableMessageHandler : INotificationHandler<UpdatesAvailableMessage>
{
    private readonly UpdateSynchronizer _updateSynchronizer;
    private readonly ILogger<UpdatesAvailableMessageHandler> _logger;

    public UpdatesAvailableMessageHandler(UpdateSynchronizer updateSynchronizer, ILogger<UpdatesAvailableMessageHandler> logger)
    {
        _updateSynchronizer = updateSynchronizer;
        _logger = logger;
    }
    public Task Handle(UpdatesAvailableMessage notification, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Got request for updating services.");
        _updateSynchronizer.SetUpdatesAvailable();
        return Task.CompletedTask;
    }
}
