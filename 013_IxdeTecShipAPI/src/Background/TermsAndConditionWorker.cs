/*
 * Keeps terms-and-conditions current. It loads the stored copy from disk, then checks for updates
 * right away and once an hour after that until shutdown. One scope and one cloud service instance
 * serve the whole lifetime of the worker.
 */
namespace IxdeTec.Ship.API.Background
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using IxdeTec.Ship.API.Services.TermsAndConditions;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;

    public class TermsAndConditionWorker : BackgroundService
    {
        private static readonly TimeSpan _pollingInterval = TimeSpan.FromHours(1);
        private IServiceProvider _serviceProvider;
        private ILogger<TermsAndConditionWorker> _logger;
        // The first time we check terms-and-conditions we do not have to await _pollingInterval,
        // since we want it right now to make sure we have terms-and-conditions before this service is up and running.
        private bool _firstTime;

        public TermsAndConditionWorker(IServiceProvider serviceProvider, ILogger<TermsAndConditionWorker> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            _firstTime = true;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("[{ClassName}] Background worker started. Will poll for updated terms-and-conditions every {CleanupInterval}", nameof(TermsAndConditionWorker), _pollingInterval);

            using var scope = _serviceProvider.CreateScope();
            var cloudService = scope.ServiceProvider.GetRequiredService<ITermsAndConditionsCloudService>();
            // First, load Terms and Conditions from the local disk
            await cloudService.LoadTermsAndConditionsFromDisk(stoppingToken);

            // The disk load above runs outside the try, so a failure there ends ExecuteAsync
            // before any check. Cancellation during the delay or a check ends the loop through the
            // OperationCanceledException catch. Any other error is logged, and the next check
            // follows a full interval later, since _firstTime is already false.
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    if (_firstTime)
                    {
                        _firstTime = false;
                    }
                    else
                    {
                        await Task.Delay(_pollingInterval, stoppingToken);
                    }
                    await cloudService.CheckAndUpdateTermsAndConditions(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // Graceful shutdown
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[{ClassName}] Error during monitoring of updated terms-and-conditions", nameof(TermsAndConditionWorker));
                }
            }
        }
    }
}
