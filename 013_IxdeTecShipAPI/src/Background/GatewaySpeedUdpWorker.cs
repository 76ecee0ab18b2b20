/*
 * Keeps a UDP gateway speed listener running and restarts it after it returns or fails. Each pass
 * creates a DI scope, resolves IGatewaySpeedUdpListener from it and awaits StartListeningAsync.
 * When that ends, the worker waits 30 seconds and starts a new listener. Cancellation from either
 * the listener or the wait ends the loop.
 */
using IxdeTec.Ship.API.GatewaySpeed;

namespace IxdeTec.Ship.API.Background;

public class GatewaySpeedUdpWorker : BackgroundService
{
    private static readonly TimeSpan _pollingInterval = TimeSpan.FromSeconds(30);
    
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<GatewaySpeedUdpWorker> _logger;

    public GatewaySpeedUdpWorker(IServiceProvider serviceProvider, ILogger<GatewaySpeedUdpWorker> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await DoWorkAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Errors other than cancellation are logged and followed by the same 30-second
                // wait. A listener that fails at once is therefore restarted about twice a minute.
                _logger.LogError(ex, "[{ClassName}] Error occurred in UDP listener, will retry in {Delay} seconds", nameof(GatewaySpeedUdpWorker), _pollingInterval.TotalSeconds);
            }
            
            try
            {
                await Task.Delay(_pollingInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
    
    private async Task DoWorkAsync(CancellationToken cancellationToken)
    {
        // The scope, and any scoped services the listener holds, are disposed when
        // StartListeningAsync completes, so each restart gets fresh instances.
        using var scope = _serviceProvider.CreateScope();
        var gatewaySpeedListener = scope.ServiceProvider.GetRequiredService<IGatewaySpeedUdpListener>();
        await gatewaySpeedListener.StartListeningAsync(cancellationToken);
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{ClassName}] Service is starting.", nameof(GatewaySpeedUdpWorker));
        await base.StartAsync(cancellationToken);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{ClassName}] Service is stopping.", nameof(GatewaySpeedUdpWorker));
        await base.StopAsync(cancellationToken);
    }

}
