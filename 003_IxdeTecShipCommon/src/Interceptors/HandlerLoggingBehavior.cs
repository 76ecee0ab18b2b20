using System.Diagnostics;
using MediatR;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Common.Interceptors;

/// <summary>
/// MediatR pipeline step that logs each request's handling: its start, its end with the time
/// taken, and an exception the handler throws (which goes on to the caller).
/// </summary>
public class HandlerLoggingBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : notnull
{
    private readonly ILogger<HandlerLoggingBehavior<TRequest, TResponse>> _logger;

    public HandlerLoggingBehavior(ILogger<HandlerLoggingBehavior<TRequest, TResponse>> logger)
    {
        _logger = logger;
    }

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        var name = typeof(TRequest).Name;
        _logger.LogDebug("Handling {Request}", name);
        var watch = Stopwatch.StartNew();
        try
        {
            var response = await next();
            _logger.LogDebug("Handled {Request} in {Elapsed} ms", name, watch.ElapsedMilliseconds);
            return response;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "{Request} failed after {Elapsed} ms", name, watch.ElapsedMilliseconds);
            throw;
        }
    }
}
