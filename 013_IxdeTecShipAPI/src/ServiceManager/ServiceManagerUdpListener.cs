/*
 * Receives UDP datagrams on the service manager port and runs a handler chosen by the factory for
 * each one. Datagrams are processed one at a time, because the next receive waits for the previous
 * handler to finish.
 */
using System.Net;
using System.Net.Sockets;
using IxdeTec.Ship.Application;

namespace IxdeTec.Ship.API.ServiceManager;

public class ServiceManagerUdpListener : IServiceManagerUdpListener
{
    private readonly UdpClient _udpClient;
    private readonly IServiceManagerMessageHandlerFactory _serviceManagerMessageHandlerFactory;
    private readonly ILogger<ServiceManagerUdpListener> _logger;

    public ServiceManagerUdpListener(IServiceManagerMessageHandlerFactory serviceManagerMessageHandlerFactory, ILogger<ServiceManagerUdpListener> logger)
    {
        // Binds to every local address at construction, so the port is taken as soon as the
        // listener is created.
        _udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, ServiceConstants.ServiceManagerUdpPortNumber));
        _serviceManagerMessageHandlerFactory = serviceManagerMessageHandlerFactory;
        _logger = logger;
    }
    
    public async Task StartListeningAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                var result = await _udpClient.ReceiveAsync(cancellationToken);
                
                _logger.LogInformation("[{ClassName}] Received message from {RemoteEndPoint}.", 
                    nameof(ServiceManagerUdpListener), result.RemoteEndPoint);
                
                var handler = _serviceManagerMessageHandlerFactory.Create(result.Buffer);
                
                await handler.HandleAsync(cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through the token, ends the loop and is logged
            // here.
            _logger.LogError("[{ClassName}] Stop listening due to exception, reconnecting in 30 seconds. Exception: {Exception}", 
                nameof(ServiceManagerUdpListener), ex);
        }
        finally
        {
            // The client is closed on exit, so this instance cannot receive again after the method
            // returns.
            _udpClient.Close();
        }
    }
}
