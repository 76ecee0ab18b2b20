/*
 * Runs TaskContainer.Cleanup every 20 minutes for the life of the host and logs how long each pass
 * took. Cancellation ends the loop quietly, while any other exception is logged as critical and
 * terminates the process through Environment.FailFast.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MidaTec;

public class CleanupService : BackgroundService
{
    private readonly ILogger<CleanupService> _logger;
    private readonly TaskContainer _tasks;

    public CleanupService(ILogger<CleanupService> logger, TaskContainer tasks)
    {
        _logger = logger;
        _tasks = tasks;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Yields so the host's startup is not held up by the synchronous start of this method.
            await Task.Yield();

            // Wait for LinkTransfer service to await connection
            await Task.Delay(1000);

            _logger.LogInformation("Starting clean up service");

            while (!stoppingToken.IsCancellationRequested)
            {
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                await _tasks.Cleanup(_logger);
                stopwatch.Stop();

                var delay = TimeSpan.FromMinutes(20);
                _logger.LogInformation($"Cleanup took {(int)stopwatch.Elapsed.TotalSeconds}s, waiting {delay.TotalMinutes} minutes before next run");

                // Cancelling stoppingToken during this wait throws OperationCanceledException,
                // which the first catch swallows to end the service.
                await Task.Delay(delay, stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Fatal error in clean up service");
            Environment.FailFast("Unhandled exception", ex);
            throw;
        }
    }
}
