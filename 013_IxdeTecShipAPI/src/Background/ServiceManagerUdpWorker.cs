/*
 * Keeps the service manager UDP listener running as a hosted loop. Each round resolves a listener
 * from a new scope, awaits StartListeningAsync, then pauses 30 seconds before the next round.
 * Start and stop only add a log line around the base behaviour.
 */
using IxdeTec.Ship.API.ServiceManager;
using Microsoft.Extensions.Hosting;

namespace IxdeTec.Ship.API.Background;
public class ServiceManagerUdpWorker : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ServiceManagerUdpWorker> _logger;
    /// <summary>
    /// The 30-second pause applies both after a failed start and after StartListeningAsync returns
    /// normally.
    /// </summary>
    private static readonly TimeSpan _pollingMillisecondsInterval = TimeSpan.FromSeconds(30);

    public ServiceManagerUdpWorker(
        IServiceProvider serviceProvider,
        ILogger<ServiceManagerUdpWorker> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // A failed start, such as the port being in use, is logged and tried again next round.
            try
            {
                await DoWorkAsync(cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogError("[{ClassName}] Could not start listening, retrying in 30 seconds. Exception: {Exception}",
                    nameof(ServiceManagerUdpWorker), ex);
            }
            // On shutdown this delay throws and ends the loop.
            await Task.Delay(_pollingMillisecondsInterval, cancellationToken);
        }
    }

    private async Task DoWorkAsync(CancellationToken cancellationToken)
    {
        // The scope is disposed only after StartListeningAsync returns or throws, so the
        // listener's scoped dependencies last the whole listening period.
        using var scope = _serviceProvider.CreateScope();
        var serviceManagerUdpListener = scope.ServiceProvider.GetRequiredService<IServiceManagerUdpListener>();

        await serviceManagerUdpListener.StartListeningAsync(cancellationToken);
    }

    // Keep it simple, just log
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{ClassName}] Service is starting.", nameof(ServiceManagerUdpWorker));
        await base.StartAsync(cancellationToken);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{ClassName}] Service is stopping.", nameof(ServiceManagerUdpWorker));
        await base.StopAsync(cancellationToken);
    }
}
