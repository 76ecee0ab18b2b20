using Microsoft.Extensions.Logging;

namespace LanvoTec.Utils;

public sealed partial class RetryPolicy<TException> where TException : Exception
{
    /// <summary>
    /// Runs the callback; an exception that shouldRetry accepts is retried up to maxRetryAttempts
    /// times (without end when null), waiting backoffSeconds times the attempt number, at most
    /// 30 seconds. Any other exception, or the last one, is rethrown.
    /// </summary>
    public async ValueTask<T> ExecuteAsync<T>(Func<CancellationToken, ValueTask<T>> callback,
        CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await callback(cancellationToken);
            }
            catch (TException ex) when (!cancellationToken.IsCancellationRequested && _shouldRetry(ex)
                                        && (_maxRetryAttempts == null || attempt <= _maxRetryAttempts))
            {
                var delay = TimeSpan.FromSeconds(Math.Min(_backoffSeconds * attempt, _maxDelaySeconds));
                _logger?.LogWarning("Attempt {Attempt} to {OperationName} failed: {Error}. Retrying in {Delay} s",
                    attempt, _operationName, ex.Message, delay.TotalSeconds);
                await _delay(delay, cancellationToken);
            }
        }
    }
}
