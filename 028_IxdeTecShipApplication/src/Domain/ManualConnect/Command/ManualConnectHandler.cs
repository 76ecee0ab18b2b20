using System.Net;
using System.Net.Http.Json;
using IxdeTec.Ship.Application.Configuration;
using IxdeTec.Ship.Application.Dtos.ManualConnect;
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IxdeTec.Ship.Application.Domain.ManualConnect.Command;

/// <summary>
/// Handler of ManualConnect; 013 registers it as a typed HttpClient (the ship's service manager is
/// reached over HTTP). The command is posted as JSON to {ServiceManagerUrl}/ManualConnect and the
/// service manager answers JsonResponse: _retVal says whether it took the connect or export on.
/// A service manager that cannot be reached or answers with an error is reported as unavailable.
/// </summary>
public class ManualConnectHandler : IRequestHandler<ManualConnect, (bool Success, ErrorResult? Error)>
{
    private readonly HttpClient _httpClient;
    private readonly ServiceManagerOptions _options;
    private readonly ILogger<ManualConnectHandler> _logger;

    public ManualConnectHandler(HttpClient httpClient, IOptions<ServiceManagerOptions> options, ILogger<ManualConnectHandler> logger)
    {
        _httpClient = httpClient;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<(bool Success, ErrorResult? Error)> Handle(ManualConnect command, CancellationToken cancellationToken)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync(
                $"{_options.ServiceManagerUrl?.TrimEnd('/')}/ManualConnect", command, cancellationToken);
            response.EnsureSuccessStatusCode();

            var result = await response.Content.ReadFromJsonAsync<JsonResponse>(cancellationToken);

            return (result?._retVal ?? false, ErrorResult.Success());
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or System.Text.Json.JsonException)
        {
            _logger.LogError(ex, "[{Class}] The service manager did not take the {Method}: {Error}", nameof(ManualConnectHandler), command.Method, ex.Message);

            return (false, ErrorResult.Failure(HttpStatusCode.ServiceUnavailable, "The service manager is not reachable"));
        }
    }
}
