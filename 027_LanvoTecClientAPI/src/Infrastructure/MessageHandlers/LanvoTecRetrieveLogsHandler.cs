/*
 * Answers a request for log lines by reading them from local log files and posting them in chunks
 * to the cloud logging API. Handle converts the notification to RetrieveLogs, lets
 * RetrieveLogHelper pick files and lines, builds one ClientLogs object, then streams lines into
 * batches of about five million bytes; each full batch and the leftover tail go through
 * SendLogsToServer, which reuses that object by swapping its LogLines. Each post runs under the
 * retry policy from CreateRetryPolicy and a ten-minute timeout, and failures are logged as
 * warnings rather than thrown.
 */
using LanvoTec.Client.API.Infrastructure.HttpClientUtils;
using LanvoTec.Client.API.Services.Authentication;
using LanvoTec.Client.API.Services.Base;
using LanvoTec.Services.ClientLoggingService.Dto;
using LanvoTec.Utils;
using MediatR;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers;

public class LanvoTecRetrieveLogsHandler : INotificationHandler<LanvoTec.Messages.LanvoTecRetrieveLogs>
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<LanvoTecRetrieveLogsHandler> _logger;
    private readonly IGarratoCloudService _garratoCloudService;
    private readonly IAuthService _authService;

    public LanvoTecRetrieveLogsHandler(IHttpClientFactory httpClient, ILogger<LanvoTecRetrieveLogsHandler> logger, IGarratoCloudService garratoCloudService, IAuthService authService)
    {
        _httpClientFactory = httpClient;
        _logger = logger;
        _garratoCloudService = garratoCloudService;
        _authService = authService;
    }

    public async Task Handle(LanvoTec.Messages.LanvoTecRetrieveLogs notification, CancellationToken cancellationToken)
    {
        // The cast and both helper calls sit outside the try, so exceptions from them reach the
        // caller instead of the warning log.
        var request = (RetrieveLogs)notification;
        _logger.LogInformation("Retrieving logs from {logsPath}", Path.Combine(Directory.GetCurrentDirectory(), Path.Combine("logs", "json")));
        var logFiles = RetrieveLogHelper.GetFiles(request);
        var lines = RetrieveLogHelper.GetLogs(request, logFiles);

        // LogLines starts as the full list but is replaced by each batch before posting, so this
        // value is never sent as is.
        var data = new ClientLogs
        {
            ServiceName = notification.ServiceName,
            Start = notification.Start,
            Length = notification.Length,
            LogLines = lines.ToList()
        };
        try
        {
            // The base address comes from GetConnectionInfo with "http", not from ClientApiUrl as
            // in ConfigureHttpClient.
            var clientApiUri = _garratoCloudService.GetConnectionInfo("http");

            var _httpClient = _httpClientFactory.CreateClient("LanvoTecRetrieveLogsHandler");
            _httpClient.BaseAddress = clientApiUri;

            // The token is fetched once and set as a default header, so every batch and every
            // retry attempt carries the same Bearer value.
            var clientToken = await _authService.GetClientToken();
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", clientToken.ReferenceToken);

            var retryPolicy = CreateRetryPolicy();

            // It's better to send in chunks, because large data may cause the http call to hang
            int byteLimit = 5000000;
            // Bytes are estimated at two per character, the in-memory string size rather than the
            // encoded JSON size; a 1,000-character line adds 2,000, so a batch closes after about
            // 2.5 million characters.
            var bytesInQueue = 0;
            var linesToSend = new List<string>();


            foreach (var line in lines)
            {
                linesToSend.Add(line);
                bytesInQueue += line.Length * 2;
                // The line that crosses the limit stays in the batch, so a batch can exceed
                // byteLimit by up to one line.
                if (bytesInQueue >= byteLimit)
                {
                    // Cancellation is checked only when a batch is full; breaking leaves that
                    // batch unsent and uncleared, so the call after the loop still tries it with
                    // the same token.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    await SendLogsToServer(data, _httpClient, retryPolicy, linesToSend, cancellationToken);
                    // Clearing happens only after the awaited post finishes, because data.LogLines
                    // references this same list object.
                    linesToSend.Clear();
                    bytesInQueue = 0;
                }
            }

            // Sends the final partial batch; when there are no lines at all, nothing is posted.
            if (linesToSend.Any())
            {
                await SendLogsToServer(data, _httpClient, retryPolicy, linesToSend, cancellationToken);
            }
        }
        catch (Exception e)
        {
            // Only setup failures reach here, such as getting connection info or the token, or
            // reading lines, since SendLogsToServer catches its own exceptions.
            _logger.LogWarning("Failed to send logs to the server: {errorMessage}", e.Message);
        }
    }

    private async Task SendLogsToServer(ClientLogs data, HttpClient _httpClient, AsyncRetryPolicy<HttpResponseMessage> retryPolicy, List<string> linesToSend, CancellationToken cancellationToken)
    {
        try
        {
            // The linked source cancels on the caller's token or after ten minutes, and the same
            // token is used by every attempt, so the ten minutes bound all retries together rather
            // than each try.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromMinutes(10));

            // Mutates the shared ClientLogs object; ServiceName, Start and Length stay the same
            // for every batch.
            data.LogLines = linesToSend;
            _logger.LogInformation("Sending logs to server");
            var httpResponse = await retryPolicy.ExecuteAsync(() => _httpClient.PostAsJsonAsync("api/dp-client-logging-public-api/v1/clientLogs/publish", data, cts.Token));

            // Reached with a success code, a 4xx reply after one attempt, or a 5xx reply once
            // retries run out; the last two throw here and are logged below.
            httpResponse.EnsureSuccessStatusCode();
            _logger.LogInformation($"Client logs successfully sent to server.");

        }
        catch (Exception e)
        {
            // A failed batch is only logged and Handle moves on to the next one, so a run can
            // deliver part of the logs.
            _logger.LogWarning("Failed to send logs to the server: {errorMessage}", e.Message);
        }
    }

    /// <summary>
    /// Retries up to ten times after the first try, at most eleven attempts. Exceptions are retried
    /// except ArgumentException and OperationCanceledException, which includes
    /// TaskCanceledException from HttpClient timeouts, so caller cancellation and the ten-minute
    /// timeout end the loop at once; replies with status 500 or above are retried too.
    /// </summary>
    public AsyncRetryPolicy<HttpResponseMessage> CreateRetryPolicy()
    {
        return Policy
            .Handle<Exception>(ex => ex is not ArgumentException && ex is not OperationCanceledException)
            .OrResult<HttpResponseMessage>(res => res.StatusCode >= System.Net.HttpStatusCode.InternalServerError)
            .WaitAndRetryAsync(10,
                counter =>
                {
                    // counter runs from 1 to 10, so waits are 1, 2, up to 10 seconds, 55 seconds
                    // in all; the cap at 10 only matters if the retry count is raised.
                    var RetryWaitTimeInSeconds = counter > 10 ? 10 : counter;
                    return TimeSpan.FromSeconds(RetryWaitTimeInSeconds);
                },
                (result, timespan) =>
                {
                    // Exactly one of Exception or Result is set in the outcome, so this picks
                    // which one to log.
                    if (result.Exception != null)
                    {
                        _logger.LogInformation(result.Exception, $"Error: '{result.Exception.Message}' when trying to send logs. Sleeping {timespan.TotalSeconds} seconds before retrying.");
                    }
                    else
                    {
                        _logger.LogInformation($"Got message '{result.Result.ReasonPhrase}' when trying to send logs. Sleeping {timespan.TotalSeconds} seconds before retrying.");
                    }
                });
    }
}
