/*
 * Handles MediatR-published LanvoTec notifications and, for the network-control configuration
 * topic, fetches the configuration and then applies it through a freshly scoped config manager. It
 * follows the same sync-then-update sequence as the polling worker's DoWorkAsync, so a server push
 * can bring in a change without waiting for the next poll. Failures are logged and not rethrown.
 */
using LanvoTec.Messages;
using MediatR;

namespace IxdeTec.Ship.API.Background;

public class NetworkControlConfigurationNotification
{
    public class ConfigurationNotification(ILogger<ConfigurationNotification> logger, IServiceProvider serviceProvider) :
        INotificationHandler<LanvoTecNotification>
    {
        private readonly ILogger<ConfigurationNotification> _logger = logger;
        private readonly IServiceProvider _serviceProvider = serviceProvider;

        public async Task Handle(LanvoTecNotification notification, CancellationToken cancellationToken)
        {
            // MediatR hands every published LanvoTecNotification to this handler, so any other
            // topic returns here without doing any work.
            if (notification.Topic == "NetworkControl.Config")
            {
                _logger.LogInformation("[{Service}] Received Network Control Configuration change notification from LanvoTec", nameof(NetworkControlConfigurationNotification));
                // The scope is disposed when Handle returns, so the config manager and its scoped
                // dependencies last only for this one notification.
                await using var scope = _serviceProvider.CreateAsyncScope();
                var ncConfigManager = scope.ServiceProvider.GetRequiredService<Application.Services.NetworkControl.INetworkControlConfigManager>();

                try
                {
                    var config = await ncConfigManager.SyncConfigurationAsync(cancellationToken);

                    // A null result stops the handler before any update is attempted.
                    if (config == null)
                    {
                        _logger.LogWarning("[{Service}] Failed to get Network Control configuration", nameof(NetworkControlConfigurationNotification));
                        return;
                    }

                    var isConfigUpdated = await ncConfigManager.UpdateConfigAsync(config, cancellationToken);

                    if (!isConfigUpdated)
                    {
                        _logger.LogWarning("[{Service}] Failed to update Network Control configuration", nameof(NetworkControlConfigurationNotification));
                    }

                }
                catch (Exception ex)
                {
                    // Exceptions from the sync or update calls, cancellation included, are logged
                    // and swallowed here rather than passed back to the publisher.
                    _logger.LogError(ex, "[{Service}] Error updating Network Control configuration: {Message}", nameof(NetworkControlConfigurationNotification), ex.Message);
                }
            }
        }
    }
}
