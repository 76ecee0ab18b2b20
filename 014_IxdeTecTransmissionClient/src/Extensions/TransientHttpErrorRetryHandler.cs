/*
 * A delegating handler that resends requests whose response status is transient, using a
 * RetryPolicy. A transient response is turned into an exception so the policy sees a failure, and
 * the previous response is disposed before the next attempt. If that exception still escapes the
 * policy, the last transient response is returned to the caller instead of being thrown.
 */
namespace IxdeTec.Transmission.Client.Extensions;

using System.Net;
using LanvoTec.Utils;
using Microsoft.Extensions.Logging;

public partial class TransientHttpErrorRetryHandler : DelegatingHandler
{
    private readonly ILogger<TransientHttpErrorRetryHandler> _logger;
    private const int _maxRetryAttempts = 2;
    
    public TransientHttpErrorRetryHandler(ILogger<TransientHttpErrorRetryHandler> logger)
    {
        _logger = logger;
    }
    
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // The policy is labelled with the method and URI for logging, its predicate accepts every
        // exception, and it is capped at _maxRetryAttempts.
        var pipeline = new RetryPolicy<HttpRequestException>(
            $"{request.Method} {request.RequestUri}",
            _logger,
            _ => true,
            _maxRetryAttempts
        );

        HttpResponseMessage? previousResponse = null;

        try
        {
            var result = await pipeline.ExecuteAsync(async token =>
            {
                previousResponse?.Dispose();

                var response = await base.SendAsync(request, token);

                if (!IsTransient(response.StatusCode))
                    return response;

                previousResponse = response;

                throw new TransientHttpResponseException(response);
            }, cancellationToken);

            return result;
        }
        catch (TransientHttpResponseException ex)
        {
            return ex.Response;
        }
    }
    /// <summary>
    /// A status of 500 or above, or 408, counts as transient: 503 is retried, while 404 or 429 is
    /// returned at once.
    /// </summary>
    private static bool IsTransient(HttpStatusCode statusCode)
    {
        return statusCode >= HttpStatusCode.InternalServerError
               || statusCode == HttpStatusCode.RequestTimeout;
    }
        
    private sealed partial class TransientHttpResponseException : HttpRequestException
    {
        public HttpResponseMessage Response { get; }
    }
}
