/*
 * Runs a caller-supplied delegate in a fixed-interval loop until a shared cancellation token
 * fires, so background workers share one retry-and-log policy. Each loop takes its interval and
 * token from the configuration record. Exceptions other than cancellation are logged and tagged
 * with the caller's file name, and every pass then waits the interval. ExecuteAsync repeats
 * forever, ExecuteAsyncUntil stops after a pass whose delegate returns true, and
 * ExecuteQueuedAsync hands the delegate to the background task queue instead of running it.
 */
using System.IO;
using System.Runtime.CompilerServices;
using IxdeTec.Transmission.Client.Services.Background.Queues;

namespace IxdeTec.Transmission.Client.Services.Background;

public class WorkerLogicExecutor
{
    private readonly WorkerLogicExecutorConfiguration _configuration;
    private readonly IBackgroundTaskQueue _taskQueue;
    private readonly ILogger _logger;

    public WorkerLogicExecutor(
        WorkerLogicExecutorConfiguration configuration,
        IBackgroundTaskQueue taskQueue, 
        ILogger logger)
    {
        _configuration = configuration;
        _taskQueue = taskQueue;
        _logger = logger;
    }
    
    /// <summary>
    /// The delay sits in finally, so a failing pass still waits before retrying. If cancellation
    /// arrives during the delay, Task.Delay throws OperationCanceledException outside the try, and
    /// that ends the method.
    /// </summary>
    public async Task ExecuteAsync(Func<CancellationToken, Task> logicFunc, [CallerFilePath] string callerFilePath = "")
    {
        while (!_configuration.CancellationToken.IsCancellationRequested)
        {
            try
            {
                await logicFunc(_configuration.CancellationToken);
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
            catch (Exception ex)
            {
                // The compiler fills callerFilePath, and only the bare file name is logged; for
                // example, a path ending in QueuedTaskWorker.cs is logged as QueuedTaskWorker.
                _logger.LogError(ex, 
                    "[{ClassName}] Exception thrown, Message: {ExceptionMessage}", 
                    Path.GetFileNameWithoutExtension(callerFilePath), ex.Message);
            }
            finally
            {
                await Task.Delay(_configuration.ExecutionInterval, _configuration.CancellationToken);
            }
        }
    }
    
    public async Task ExecuteAsyncUntil(
        Func<CancellationToken, Task<bool>> logicFunc, 
        [CallerFilePath] string callerFilePath = "")
    {
        while (!_configuration.CancellationToken.IsCancellationRequested)
        {
            try
            {
                var success = await logicFunc(_configuration.CancellationToken);
                
                // A false result or an exception both lead to another pass. Returning from inside
                // try still runs finally, so even a successful pass waits one interval before the
                // method completes.
                if (success)
                {
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "[{ClassName}] Exception thrown, Message: {ExceptionMessage}", 
                    Path.GetFileNameWithoutExtension(callerFilePath), ex.Message);
            }
            finally
            {
                await Task.Delay(_configuration.ExecutionInterval, _configuration.CancellationToken);
            }
        }
    }
    
    public async Task ExecuteQueuedAsync(Func<CancellationToken, ValueTask> logicFunc, [CallerFilePath] string callerFilePath = "")
    {
        while (!_configuration.CancellationToken.IsCancellationRequested)
        {
            try
            {
                // Each pass enqueues the same delegate again without waiting for it to run, so the
                // interval controls how often work is scheduled, not how long it takes. Exceptions
                // caught here come from the enqueue call only.
                await _taskQueue.QueueBackgroundWorkItemAsync(logicFunc);
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "[{ClassName}] Exception thrown, Message: {ExceptionMessage}", 
                    Path.GetFileNameWithoutExtension(callerFilePath), ex.Message);
            }
            finally
            {
                await Task.Delay(_configuration.ExecutionInterval, _configuration.CancellationToken);
            }
        }
    }
}

/// <summary>
/// The token both ends the loops and is passed into each delegate call.
/// </summary>
public record WorkerLogicExecutorConfiguration(
    TimeSpan ExecutionInterval, 
    CancellationToken CancellationToken);
