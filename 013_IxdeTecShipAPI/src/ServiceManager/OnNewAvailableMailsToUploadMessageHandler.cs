/*
 * Handles a service manager notification by running the upload executor once, passing the caller's
 * cancellation token through and returning its task.
 */
using IxdeTec.Ship.API.Services;

namespace IxdeTec.Ship.API.ServiceManager;

public class OnNewAvailableMailsToUploadMessageHandler : IServiceManagerMessageHandler
{
    private readonly IUploadExecutor _uploadExecutor;

    public OnNewAvailableMailsToUploadMessageHandler(IUploadExecutor uploadExecutor)
    {
        _uploadExecutor = uploadExecutor;
    }

    public Task HandleAsync(CancellationToken cancellationToken)
    {
        return _uploadExecutor.ExecuteAsync(cancellationToken);
    }
}
