/*
 * Retries an operation when it throws a TException that the shouldRetry predicate accepts. The
 * constructors only store the settings. The callback overload without a result wraps its callback
 * and hands it to the generic ExecuteAsync, which uses those settings.
 */
using Microsoft.Extensions.Logging;

namespace LanvoTec.Utils;
public sealed partial class RetryPolicy<TException> where TException : Exception
{
    private const int _maxDelaySeconds = 30;

    private readonly string _operationName;
    private readonly ILogger? _logger;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<TException, bool> _shouldRetry;
    private readonly int? _maxRetryAttempts;
    private readonly int _backoffSeconds;

    public RetryPolicy(string operationName, ILogger? logger, Func<TException, bool> shouldRetry,
        int? maxRetryAttempts = 5, int backoffSeconds = 1)
        : this(operationName, logger, shouldRetry, Task.Delay, maxRetryAttempts, backoffSeconds)
    { }

    /// <summary>
    /// The delay function can be swapped out, for example for one that finishes at once. The public
    /// constructor passes Task.Delay.
    /// </summary>
    internal RetryPolicy(string operationName, ILogger? logger, Func<TException, bool> shouldRetry,
        Func<TimeSpan, CancellationToken, Task> delay, int? maxRetryAttempts = 5, int backoffSeconds = 1)
    {
        _operationName = operationName;
        _logger = logger;
        _shouldRetry = shouldRetry;
        _delay = delay;
        _maxRetryAttempts = maxRetryAttempts;
        _backoffSeconds = backoffSeconds;
    }

    public async ValueTask ExecuteAsync(Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken)
    {
        // The wrapper's true is only a placeholder so the callback fits the generic signature, and
        // it is discarded.
        await ExecuteAsync<bool>(async (token) =>
        {
            await callback(token);
            return true;
        }, cancellationToken);
    }
}
