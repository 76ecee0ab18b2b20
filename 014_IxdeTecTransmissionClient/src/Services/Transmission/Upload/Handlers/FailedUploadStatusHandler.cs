/*
 * Leaves a failed upload alone: HandleAsync returns an already completed task and does not retry.
 */
using Microsoft.Extensions.Logging;

namespace IxdeTec.Transmission.Client.Services.Transmission.Upload.Handlers;

public class FailedUploadStatusHandler : IUploadStatusHandler
{
    public Task HandleAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
