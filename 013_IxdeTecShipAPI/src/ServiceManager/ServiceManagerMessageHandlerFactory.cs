/*
 * Builds the handler for a received service manager datagram. Every message, whatever its bytes,
 * gets a new upload handler sharing one upload executor.
 */
using IxdeTec.Ship.API.Services;

namespace IxdeTec.Ship.API.ServiceManager;

public class ServiceManagerMessageHandlerFactory : IServiceManagerMessageHandlerFactory
{
    private readonly IUploadExecutor _uploadExecutor;
    
    public ServiceManagerMessageHandlerFactory(IUploadExecutor uploadExecutor)
    {
        _uploadExecutor = uploadExecutor;
    }
    
    public IServiceManagerMessageHandler Create(byte[] message)
    {
        return new OnNewAvailableMailsToUploadMessageHandler(_uploadExecutor);
    }
}
