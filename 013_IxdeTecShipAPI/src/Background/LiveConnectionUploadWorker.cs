/*
 * Runs the IUploadExecutor in a fresh DI scope on a fixed timer, so scoped dependencies are new
 * for each run. Failures from a run are logged, and the loop carries on after the usual wait.
 */
using IxdeTec.Ship.API.Services;

namespace IxdeTec.Ship.API.Background;

public class LiveConnectionUploadWorker : BackgroundService
{
    /// <summary>
    /// The pause between runs is 20 seconds, counted after a run finishes, so runs never overlap.
    /// </summary>
    private static readonly TimeSpan _pollingMillisecondsInterval = TimeSpan.FromSeconds(20);
    
    private readonly ILogger<LiveConnectionUploadWorker> _logger;
    private readonly IServiceProvider _serviceProvider;

     public LiveConnectionUploadWorker(ILogger<LiveConnectionUploadWorker> logger, IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await DoWorkAsync(cancellationToken);  
            }
            catch (Exception ex)
            {
                // This catch also takes an OperationCanceledException from the executor. The delay
                // below then throws on the cancelled token, and that exception ends ExecuteAsync.
                _logger.LogError(ex, "Error while executing LiveConnectionUploadWorker");
            }

            await Task.Delay(_pollingMillisecondsInterval, cancellationToken);
        }
    }

    private async Task DoWorkAsync(CancellationToken cancellationToken)
    {
        using var scope = _serviceProvider.CreateScope();
        var uploadExecutor = scope.ServiceProvider.GetRequiredService<IUploadExecutor>();
        await uploadExecutor.ExecuteAsync(cancellationToken);
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{ClassName}] Service is starting.", nameof(LiveConnectionUploadWorker));
        await base.StartAsync(cancellationToken);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{ClassName}] Service is stopping.", nameof(LiveConnectionUploadWorker));
        await base.StopAsync(cancellationToken);
    }
}
