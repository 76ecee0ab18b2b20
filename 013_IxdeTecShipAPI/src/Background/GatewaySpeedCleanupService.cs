/*
 * Periodically prunes gateway speed data held by the tracker and persists the current peak speeds.
 * Both timings come from GatewaySpeedListenerOptions at construction. Each pass first waits the
 * cleanup interval, then has the tracker drop data older than the retention period, then reads all
 * peaks and hands them to the persistence service. A failed save is logged and tried again on the
 * next pass, and other errors are logged without stopping the loop.
 */
using IxdeTec.Ship.API.GatewaySpeed;
using IxdeTec.Ship.Application.Services.GatewaySpeed;
using Microsoft.Extensions.Options;

namespace IxdeTec.Ship.API.Background;

public class GatewaySpeedCleanupService : BackgroundService
{
    private readonly IGatewaySpeedTracker _speedTracker;
    private readonly GatewaySpeedPersistenceService _persistenceService;
    private readonly ILogger<GatewaySpeedCleanupService> _logger;
    private readonly TimeSpan _cleanupInterval;
    private readonly TimeSpan _dataRetentionPeriod;

    public GatewaySpeedCleanupService(
        IGatewaySpeedTracker speedTracker,
        GatewaySpeedPersistenceService persistenceService,
        IOptions<GatewaySpeedListenerOptions> options,
        ILogger<GatewaySpeedCleanupService> logger)
    {
        _speedTracker = speedTracker;
        _persistenceService = persistenceService;
        _logger = logger;
        // Options are read once here. For example, CleanupIntervalMinutes 5 and
        // DataRetentionPeriodHours 24 give a 5-minute interval and a 24-hour retention. Because
        // IOptions does not reload, later option changes are not picked up.
        _cleanupInterval = TimeSpan.FromMinutes(options.Value.CleanupIntervalMinutes);
        _dataRetentionPeriod = TimeSpan.FromHours(options.Value.DataRetentionPeriodHours);
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{ClassName}] Service started. Will perform cleanup every {CleanupInterval}",
            nameof(GatewaySpeedCleanupService), _cleanupInterval);

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The wait comes first, so the first cleanup runs one full interval after
                    // start, not at startup.
                    await Task.Delay(_cleanupInterval, cancellationToken);
                    
                    _speedTracker.CleanupOldData(_dataRetentionPeriod);
                    _logger.LogDebug("[{ClassName}] Successfully cleaned up gateway speed data older than {RetentionPeriod}",
                        nameof(GatewaySpeedCleanupService), _dataRetentionPeriod);

                    // This inner try runs after cleanup has already happened, so a save failure is
                    // reported on its own. Its catch also swallows a cancellation raised by
                    // SavePeaksAsync, so that case does not end the loop.
                    try
                    {
                        var allPeaks = _speedTracker.GetAllPeakSpeeds();
                        await _persistenceService.SavePeaksAsync(allPeaks, cancellationToken);
                    }
                    catch (Exception saveEx)
                    {
                        _logger.LogWarning(saveEx, "[{ClassName}] Failed to save peak speeds to file, will retry on next interval",
                            nameof(GatewaySpeedCleanupService));
                    }
                }
                catch (OperationCanceledException)
                {
                    // Reached by cancellation from the delay or the cleanup call. Breaking ends
                    // ExecuteAsync without logging an error.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[{ClassName}] Error during cleanup execution",
                        nameof(GatewaySpeedCleanupService));
                }
            }
    }

    /// <summary>
    /// StartAsync and StopAsync are overridden only to log; startup and shutdown themselves are
    /// left to the base class.
    /// </summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{ClassName}] Service is starting",
            nameof(GatewaySpeedCleanupService));
        return base.StartAsync(cancellationToken);
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{ClassName}] Service is stopping",
            nameof(GatewaySpeedCleanupService));
        return base.StopAsync(cancellationToken);
    }
}
