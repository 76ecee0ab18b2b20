using IxdeTec.Ship.Common.Mediation;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace IxdeTec.Ship.Worker.Service.Services.LinkIntegration;

/// <summary>
/// Calls the GarratoSingaGateway client public api on the shore, to report the results of a Link
/// integration and to get an activation code for the installation wizard.
///
/// The http address of the application server is found in the IxdeTec, and the user token
/// is added as an Authorization header when the integration is reported.
///
/// The calls are best effort, the ship must never fail because of a report or an activation code.
/// </summary>
public class ClientPublicApiService : IClientPublicApiService
{
    private HttpClient _httpClient;
    private ILanvoTecClientService _lanvoTecClientService;
    private IDispatcher _dispatcher;
    private ClientPublicApiServerUrlCache _serverUrlCache;
    private ILogger<ClientPublicApiService> _logger;

    private const string ServiceName = "dp-client-public-api";

    // The address used when neither the cache nor the Link installer gives an address.
    public const string ProductionServer = "https://apps.shoreplatform.example";

    public ClientPublicApiService(HttpClient _httpClient,
        ILanvoTecClientService _lanvoTecClientService,
        IDispatcher _dispatcher,
        ClientPublicApiServerUrlCache _serverUrlCache,
        ILogger<ClientPublicApiService> _logger)
    {
        this._httpClient = _httpClient;
        this._lanvoTecClientService = _lanvoTecClientService;
        this._dispatcher = _dispatcher;
        this._serverUrlCache = _serverUrlCache;
        this._logger = _logger;
    }

    // Returns true when the shore has accepted the report.
    public async Task<bool> ReportLinkIntegrationAsync(LinkIntegrationReportDto report, CancellationToken cancellationToken)
    {
        try
        {
            // The token is set on the shared client's default headers, so it stays on every later
            // request made through this HttpClient, including the failure report and activation
            // code calls.
            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", await _lanvoTecClientService.GetToken());

            string url = await GetUrl("/v1/LinkIntegration", cancellationToken);

            // The report is sent as a JSON body. Any non-success status counts as a rejection, not
            // an exception.
            using var response = await _httpClient.PostAsJsonAsync(url, report, cancellationToken);
            if (response.IsSuccessStatusCode)
                return true;

            await LogRejection("Link integration report", response, cancellationToken);
            return false;
        }
        catch (Exception e) when (IsTransient(e, cancellationToken))
        {
            _logger.LogWarning(e, "[{Service}] Failed to report the Link integration to shore", nameof(ClientPublicApiService));
            return false;
        }
    }

    // Returns true when the shore has accepted the report.
    public async Task<bool> ReportLinkIntegrationFailureAsync(LinkIntegrationFailureReportDto report, CancellationToken cancellationToken)
    {
        try
        {
            string url = await GetUrl("/v1/LinkIntegration/Failure", cancellationToken);

            using var response = await _httpClient.PostAsJsonAsync(url, report, cancellationToken);
            if (response.IsSuccessStatusCode)
                return true;

            await LogRejection("Link integration failure report", response, cancellationToken);
            return false;
        }
        catch (Exception e) when (IsTransient(e, cancellationToken))
        {
            _logger.LogWarning(e, "[{Service}] Failed to report the Link integration failure to shore", nameof(ClientPublicApiService));
            return false;
        }
    }

    public async Task<ActivationCodeResult> GenerateActivationCodeAsync(GenerateActivationCodeRequestDto request, CancellationToken cancellationToken)
    {
        try
        {
            string url = await GetUrl("/v1/ActivationCode", cancellationToken);

            using var response = await _httpClient.PostAsJsonAsync(url, request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                string reason = await LogRejection("activation code request", response, cancellationToken);
                return new ActivationCodeResult(null, reason);
            }

            ActivationCodeDto? result = await response.Content.ReadFromJsonAsync<ActivationCodeDto>(cancellationToken);
            // A null body or a body without an activation code is treated as a rejection with a
            // fixed reason.
            if (result?.ActivationCode is { } activationCode)
                return new ActivationCodeResult(activationCode, null);
            return new ActivationCodeResult(null, "Shore gave no activation code");
        }
        catch (Exception e) when (IsTransient(e, cancellationToken))
        {
            _logger.LogWarning(e, "[{Service}] Failed to get an activation code from shore", nameof(ClientPublicApiService));
            // Both values null means the shore was not reached. A rejection always carries a
            // reason.
            return new ActivationCodeResult(null, null);
        }
    }

    // Prepends the url of the client public api as it was registered in IxdeTec as
    // dp-client-public-api. The url is read from GetServerUrl on every call, so the correct
    // http address is learned once IxdeTec is reachable.
    private async Task<string> GetUrl(string path, CancellationToken cancellationToken)
    {
        string serverUrl = await GetServerUrl(cancellationToken);
        return serverUrl + path;
    }

    private async Task<string> GetServerUrl(CancellationToken cancellationToken)
    {
        try
        {
            string serverUrl = (await _lanvoTecClientService.GetServerUrl(ServiceName)).ToString().TrimEnd('/');
            // Each successful read replaces the cached address, so the fallback is the most recent
            // address that worked.
            _serverUrlCache.ServerUrl = serverUrl;
            return serverUrl;
        }
        catch (Exception e) when (IsTransient(e, cancellationToken))
        {
            // When the address cannot be read, the last known address is used, else the address
            // of the Link installer, else the production server.
            string serverUrl = _serverUrlCache.ServerUrl
                               ?? (await _dispatcher.Send(new Domain.LinkIntegration.Queries.GetLinkInstallerServerQuery(), cancellationToken)
                                   ?? ProductionServer) + "/api/dp-client-public-api";
            _logger.LogInformation("[{Service}] Link could not give the shore address, using {ServerUrl}, Message: {Message}", nameof(ClientPublicApiService), serverUrl, e.Message);
            return serverUrl;
        }
    }

    // Logs the status code and the whole body of a rejected response and returns them as the reason.
    private async Task<string> LogRejection(string request, HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The whole body goes into both the log and the returned reason, with no limit on its
        // length.
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        _logger.LogWarning("[{Service}] Shore rejected the {Request}, StatusCode: {StatusCode}, Body: {Body}", nameof(ClientPublicApiService), request, (int)response.StatusCode, body);
        return $"Shore rejected the {request} with {(int)response.StatusCode}: {body}";
    }

    // Everything that is expected to happen on a ship, where the shore and Link routinely are down.
    // Anything else is a programming error and must not be swallowed by the best effort contract.
    private static bool IsTransient(Exception ex, CancellationToken cancellationToken)
        => ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested);
}
