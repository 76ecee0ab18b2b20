using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using LanvoTec.Services.ClientLoggingService.Dto;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Utils;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Services.ClientLoggingService;

/// <summary>
/// Uploads client logs to the central server, using the local agent for its token and address.
/// </summary>
public class ClientLoggingService : IClientLoggingService
{
    private readonly HttpClient _httpClient;
    private readonly ILanvoTecClientService _lanvoTecClientService;
    private readonly ILogger<ClientLoggingService> _logger;
    private readonly RetryPolicy<Exception> _retryPolicy;

    public ClientLoggingService(HttpClient httpClient, ILanvoTecClientService lanvoTecClientService,
        ILogger<ClientLoggingService> logger) : this(httpClient, lanvoTecClientService, logger, Task.Delay)
    {
        
    }

    /// <summary>
    /// The delay is injectable so tests can run retries without waiting.
    /// </summary>
    internal ClientLoggingService(HttpClient httpClient, ILanvoTecClientService lanvoTecClientService,
        ILogger<ClientLoggingService> logger, Func<TimeSpan, CancellationToken, Task> delay)
    {
        _httpClient = httpClient;
        _lanvoTecClientService = lanvoTecClientService;
        _logger = logger;
        // The numeric arguments are passed to RetryPolicy as they stand.
        _retryPolicy = new RetryPolicy<Exception>(
            "send client logs to server",
            logger,
            IsTransientFailure,
            delay,
            10,
            5); 
    }

    /// <summary>
    /// Argument errors and cancellation are never retried; any other exception counts as transient.
    /// </summary>
    private static bool IsTransientFailure(Exception ex)
    {
            return ex switch
            {
                ArgumentException => false,
                OperationCanceledException => false,
                _ => true
            };
    }

    /// <summary>
    /// Runs only while BaseAddress is unset, so the token fetched first is kept for this client's
    /// life.
    /// </summary>
    private async ValueTask InitializeHttpClient()
    {
        if (_httpClient.BaseAddress is null)
        {
            var securityToken = await _lanvoTecClientService.GetToken(false);
            
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", securityToken);
            
            var serverUrlString = await _lanvoTecClientService.GetServerAddress("http");
            // Fails if the agent returns no address; the token header is already set by then.
            _httpClient.BaseAddress = new Uri(serverUrlString!);
        }
        
    }

    public async Task SendLogsToServer(ClientLogs clientLogs, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Sending logs to server");
                
        await InitializeHttpClient();
    
        using var response = await PostLogsWithRetry(clientLogs, cancellationToken);
        // Non-5xx errors are not retried and surface here instead.
        response.EnsureSuccessStatusCode();

        _logger.LogInformation("Client logs successfully sent to server.");
    }

    private async ValueTask<HttpResponseMessage> PostLogsWithRetry(ClientLogs clientLogs,
        CancellationToken cancellationToken)
    {
        return await _retryPolicy.ExecuteAsync(async token =>
        {
            var response = await _httpClient.PostAsJsonAsync("api/dp-client-logging-public-api/v1/clientLogs/publish", clientLogs, token);

            // Don't retry on "bad request" responses.
            if (response.StatusCode >= HttpStatusCode.InternalServerError)
            {
                var statusCode = response.StatusCode;
                var reason = response.ReasonPhrase;
                // Disposed before throwing, since the retry drops this response.
                response.Dispose();
                
#if NETFRAMEWORK
                throw new HttpRequestException($"Server responded with {(int)statusCode} ({reason}) when sending logs.");
#else
                throw new HttpRequestException($"Server responded with {(int)statusCode} ({reason}) when sending logs.",
                    null,
                    statusCode);
#endif
            }

            return response;
            },
            cancellationToken
        );
    }
}
