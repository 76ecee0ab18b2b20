using IxdeTec.Ship.Worker.Service.Domain.RoundcubeConfig;
using MediatR;

namespace IxdeTec.Ship.Worker.Service.BackgroundServices;

/// <summary>
/// Asks for the webmail config to be rewritten every 10 seconds until the host stops.
/// </summary>
public class RoundcubeConfigSwitcherPoller(IServiceProvider _serviceProvider, ILogger<RoundcubeConfigSwitcherPoller> _logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Polls for changes in roundcube config values and overwrites the config file if changes are found
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Create a new scope for each database operation to avoid connection lifecycle issues
                await using var scope = _serviceProvider.CreateAsyncScope();
                var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
                await mediator.Send(new OverwriteRoundcubeConfigCommand(), stoppingToken);
            }
            catch (Exception)
            {
                // Errors are logged without details and the poll continues.
                _logger.LogInformation("Failed to update roundcube config");
            }

            try
            {
                // Cancellation during the wait is swallowed so the loop condition ends the service
                // quietly.
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
