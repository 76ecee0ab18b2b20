/*
 * Runs a hosted polling loop that checks whether network control is enabled and, when it is, syncs
 * and applies its configuration. Each pass builds a new DI scope and asks the client first,
 * resolving the config manager only when enabled. A successful sync waits an hour before the next
 * pass. Being disabled or failing waits 15 seconds instead. Cancellation of the stopping token
 * ends the loop through either the inner OperationCanceledException catch or the outer
 * TaskCanceledException catch.
 */
using IxdeTec.Ship.Application.Services.NetworkControl;
using Microsoft.Extensions.Hosting;

namespace IxdeTec.Ship.API.Background;

/// <summary>
/// A service responsible for periodically polling network-control server for configuration updates.
/// </summary>
public class NetworkControlConfigurationWorker : BackgroundService
{
    private readonly ILogger<NetworkControlConfigurationWorker> _logger;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Pause after a successful sync; the constructor sets it to one hour.
    /// </summary>
    private readonly TimeSpan _resyncDelay;
    /// <summary>
    /// Pause after a disabled check, a failed sync or an unexpected error; the constructor sets it
    /// to 15 seconds.
    /// </summary>
    private readonly TimeSpan _retryDelay;

    public NetworkControlConfigurationWorker(
        ILogger<NetworkControlConfigurationWorker> logger,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _resyncDelay = TimeSpan.FromHours(1);
        _retryDelay = TimeSpan.FromSeconds(15);
    }

    /// <inheritdoc/>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // The scope lives for one pass, including its delay, and is disposed as the
                // iteration ends or continues.
                await using var scope = _serviceProvider.CreateAsyncScope();
                var ncClient = scope.ServiceProvider.GetRequiredService<INetworkControlClient>();

                // This call sits outside the inner try, so an exception here goes to the outer
                // catches and ends the worker for good.
                var (enabled, _) = await ncClient.IsEnabledAsync(stoppingToken);

                // if network-control is disable, wait <_retryDelay> before checking again.
                if (!enabled)
                {
                    await Task.Delay(_retryDelay, stoppingToken);
                    continue;
                }

                var ncConfigManager = scope.ServiceProvider.GetRequiredService<INetworkControlConfigManager>();

                try
                {
                    // True leads to the one-hour wait. False falls through to the 15-second wait
                    // below.
                    var isServerResponseOk = await DoWorkAsync(ncConfigManager, stoppingToken);

                    if (isServerResponseOk)
                    {
                        // sync done, wait <_resyncDelay> before syncing again.
                        await Task.Delay(_resyncDelay, stoppingToken);
                        continue;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError("[{ClassName}] Unexpected error occurred, retrying in {Delay} seconds. Exception: {Ex}", nameof(NetworkControlConfigurationWorker), _retryDelay.TotalSeconds, ex);
                }
                // A cancelled delay here or at the disabled branch throws TaskCanceledException,
                // which the outer catch logs as a normal stop.
                await Task.Delay(_retryDelay, stoppingToken);
            }
        }
        catch (TaskCanceledException)
        {
            _logger.LogInformation("[{ClassName}] Stopping background service.", nameof(NetworkControlConfigurationWorker));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{ClassName}] Error in background service: {Message}", nameof(NetworkControlConfigurationWorker), ex.Message);
        }
    }

    /// <inheritdoc/>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{ClassName}] Service is starting.", nameof(NetworkControlConfigurationWorker));
        await base.StartAsync(cancellationToken);
    }

    /// <inheritdoc/>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{ClassName}] Service is stopping.", nameof(NetworkControlConfigurationWorker));
        await base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Syncs network-control configuration from server.
    /// </summary>
    /// <param name="ncConfigManager">The <see cref="INetworkControlConfigManager"/> dependency to use</param>
    /// <param name="stoppingToken">A <see cref="CancellationToken"/> used to handle cancellation</param>
    /// <returns>
    /// true if the server responded with a new configuration.
    /// false if the server responded with an error, or unable to update configuration.
    /// </returns>
    private async Task<bool> DoWorkAsync(INetworkControlConfigManager ncConfigManager, CancellationToken stoppingToken)
    {
        try
        {
            // Returns false on a null config, an update failure or any non-cancellation exception.
            // It returns true only when UpdateConfigAsync reports success.
            var config = await ncConfigManager.SyncConfigurationAsync(stoppingToken);

            if (config == null)
            {
                _logger.LogWarning("[{ClassName}] Received configuration was null", nameof(NetworkControlConfigurationWorker));
                return false;
            }

            var isConfigUpdated = await ncConfigManager.UpdateConfigAsync(config, stoppingToken);

            if (!isConfigUpdated)
            {
                _logger.LogWarning("[{Service}] Failed to update Network Control configuration", nameof(NetworkControlConfigurationNotification));
            }

            return isConfigUpdated;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller's OperationCanceledException catch ends the
            // loop instead of logging it as an error.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{ClassName}]: Error while getting configuration from server: {Message}", nameof(NetworkControlConfigurationWorker), ex.Message);
            // Swallowing the error makes the caller retry after the 15-second delay.
            return false;
        }
    }
}
