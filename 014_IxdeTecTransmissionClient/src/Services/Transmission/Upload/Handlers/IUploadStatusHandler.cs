/*
 * Contract for running one upload status handler asynchronously, with cancellation.
 */
namespace IxdeTec.Transmission.Client.Services.Transmission.Upload.Handlers;

public interface IUploadStatusHandler
{
    Task HandleAsync(CancellationToken cancellationToken);
}
