using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanvoTec.Extensions;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using LanvoTec.Utils;
#if !NETFRAMEWORK
using DotNext;
#endif
using Microsoft.Extensions.Logging;

namespace LanvoTec.Services.DigitalPlaformClient;

/// <summary>
/// Thin HTTP wrapper over the local platform agent; every call uses relative paths against the
/// injected client's base address.
/// </summary>
public class LanvoTecClientService : ILanvoTecClientService
{
    private HttpClient _httpClient;
    private readonly ILogger<LanvoTecClientService> _logger;

    public LanvoTecClientService(HttpClient httpClient, ILogger<LanvoTecClientService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// forceNewToken switches to a separate endpoint; the raw response body is returned as the
    /// token, unparsed.
    /// </summary>
    public async Task<string> GetToken(bool forceNewToken = false)
    {
        _logger.LogDebug("Getting token");

        var endpoint = "/Token";
        if (forceNewToken)
        {
            _logger.LogDebug("Forcing ship client to fetch new token.");
            endpoint = "/ForceNewToken";
        }

        using var response = await _httpClient.GetAsync(endpoint);
        response.EnsureSuccessStatusCode();
        var token = await response.Content.ReadAsStringAsync();

        return token;
    }

    /// <summary>
    /// With gRPC the base URL is returned as is; otherwise "api/{serviceName}" is appended
    /// directly, so the URL must end with a slash.
    /// </summary>
    public async Task<Uri?> GetServerUrl(string serviceName, bool serviceUsesGrpc = false)
    {
        _logger.LogDebug("Getting server url for service" + serviceName);

        using var response = await _httpClient.GetAsync("/config/serviceEndpoint/");
        response.EnsureSuccessStatusCode();

        // The body is a JSON string, so quotes are stripped; a JSON null would reach the Uri
        // constructor and throw.
        string url = (await response.Content.ReadFromJsonAsync<string>())!;

        return new Uri(serviceUsesGrpc ? url : $"{url}api/{serviceName}");
    }

    /// <summary>
    /// Returns default when the agent sends an empty body; otherwise the body is decrypted before
    /// JSON parsing.
    /// </summary>
    public async Task<T?> GetConfigs<T>(string serviceName)
    {
        _logger.LogTrace("Getting configs for service " + serviceName);

        var endpoint = "config/service/" + serviceName;
        using var response = await _httpClient.GetAsync(endpoint);

        await response.CheckForHttpErrors();

        string configuration;
        // ContentLength can be null for chunked responses, which then goes on to decryption rather
        // than returning default.
        if (response.Content.Headers.ContentLength == 0)
            return default;
        else
            configuration = CredentialEncryption.Decrypt(await response.Content.ReadAsStringAsync());

        // Web options make property matching case-insensitive and camelCase.
        return JsonSerializer.Deserialize<T>(configuration, JsonSerializerOptions.Web);
    }

    /// <summary>
    /// Config keyed by Guid, each entry left as raw JSON for the caller to bind.
    /// </summary>
    public Task<Dictionary<Guid, JsonObject>?> GetConfigs(string serviceName)
    {
        return GetConfigs<Dictionary<Guid, JsonObject>>(serviceName);
    }

    public async Task<LiveLinkNotificationDto?> GetLiveLinkNotification(string topic)
    {
        _logger.LogTrace("Checking for new live link notifications");
        var endpoint = "liveLinkNotification/" + topic;

        using var response = await _httpClient.GetAsync(endpoint);
        response.EnsureSuccessStatusCode();

        var liveLinkNotificationDto = await response.Content.ReadFromJsonAsync<LiveLinkNotificationDto>();
        return liveLinkNotificationDto;
    }

    public async Task PutServiceInformation(string version, string serviceName, string assemblyVersion,
        CancellationToken cancellationToken)
    {
        _logger.LogDebug("Reporting version info to LanvoTec.Client for service {ServiceName}", serviceName);
        using var response = await _httpClient.PutAsJsonAsync("service/info/", new UpdateServiceInfoDto
        {
            ServiceName = serviceName,
            Version = version,
            AssemblyProductVersion = assemblyVersion
        }, cancellationToken);

        await response.CheckForHttpErrors();
    }

#if !NETFRAMEWORK
    /// <summary>
    /// Failure status codes come back as the Result's error instead of throwing.
    /// </summary>
    public async Task<Result<ServiceInfoDto, HttpStatusCode>> GetServiceInformation(string serviceName,
        CancellationToken cancellationToken)
    {
        _logger.LogDebug("Retrieving version info from LanvoTec.Client for service {ServiceName}", serviceName);
        var endpoint = $"service/info/{serviceName}";
        using var response = await _httpClient.GetAsync(endpoint, cancellationToken);

        if (response.IsSuccessStatusCode == false)
        {
            return new(response.StatusCode);
        }
        
        // A JSON null body would produce a null value despite the suppression.
        var serviceInfoDto = (await response.Content.ReadFromJsonAsync<ServiceInfoDto>(cancellationToken))!;
        return serviceInfoDto;
    }

    /// <summary>
    /// Asks the agent to reach url through the proxy; a null argument is sent as an empty query
    /// value.
    /// </summary>
    public async Task<Result<bool, HttpStatusCode>> TestHttpProxyConnection(Uri url, Uri? webProxyUrl, 
        CancellationToken cancellationToken)
    {
        _logger.LogDebug("Testing HTTP connection to {url} through {webProxyUrl}", url, webProxyUrl);
        
        // Escaping keeps the URLs' own ? and & from splitting the outer query string.
        var testUrl = Uri.EscapeDataString(url?.ToString() ?? string.Empty);
        var proxyUrl = Uri.EscapeDataString(webProxyUrl?.ToString() ?? string.Empty);
        var endpoint = $"health/proxy?testUrl={testUrl}&proxyUrl={proxyUrl}";        
        using var response = await _httpClient.GetAsync(endpoint, cancellationToken);

        if (response.IsSuccessStatusCode == false)
        {
            return new(response.StatusCode);
        }
        
        bool serviceInfoDto = await response.Content.ReadFromJsonAsync<bool>(cancellationToken);
        return serviceInfoDto;
    }
#endif

    public async Task<string> GetBlobStorageLocation()
    {
        _logger.LogDebug("Getting the blob storage location");

        var endpoint = "/BlobStorageLocation";
        using var response = await _httpClient.GetAsync(endpoint);
        response.EnsureSuccessStatusCode();
        var token = await response.Content.ReadAsStringAsync();

        return token;
    }

    public async Task<string?> GetServerAddress(string protocol)
    {
        _logger.LogDebug("Getting the server address for {Protocol}", protocol);

        var endpoint = "config/ServerAddress/" + protocol;
        using var response = await _httpClient.GetAsync(endpoint);
        response.EnsureSuccessStatusCode();
        string? address = await response.Content.ReadFromJsonAsync<string>();

        return address;
    }

    public async Task ReportServiceStatus<T>(string serviceName, T report, CancellationToken cancellationToken) 
        where T : class
    {
        _logger.LogDebug("Reporting service status");
        var endpoint = "Service/Status/" + serviceName;
        using var response = await _httpClient
            .PostAsJsonAsync<T>(endpoint, report, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task<Guid> GetInstallationId(CancellationToken cancellationToken)
    {
        _logger.LogDebug("Retrieving installation id");
        using var response = await _httpClient.GetAsync("InstallationInfo/InstallationId", cancellationToken);
        response.EnsureSuccessStatusCode();
#if NETFRAMEWORK
        var idString = await response.Content.ReadAsStringAsync();
#else
        var idString = await response.Content.ReadAsStringAsync(cancellationToken);
#endif
        // Throws FormatException if the body is not a plain Guid string.
        return Guid.Parse(idString);
    }

    public async Task<UnattendedInstallationDto> ActivateUnattendedInstallation(string activationCode, 
        CancellationToken cancellationToken)
    {
        _logger.LogDebug("Activation of unattended installation");
        
        // The activation code is sent as a plain text body, not JSON.
        using var response = await _httpClient.PostAsync("UnattendedInstallation/:Activate", new StringContent(activationCode), cancellationToken);
        await response.CheckForHttpErrors();
        
        var unattendedInstallationDto = await response.Content.ReadFromJsonAsync<UnattendedInstallationDto>(cancellationToken);

        return unattendedInstallationDto!;
    }

    public async Task<UnattendedInstallationDto> GetUnattendedInstallation(CancellationToken cancellationToken)
    {
        _logger.LogDebug("Retrieving unattended installation");
        // The client gives the stored installation one field per route.
        var installationId = await GetInstallationId(cancellationToken);
        var identity = await _httpClient.GetStringAsync("InstallationInfo/identity");
        var name = await _httpClient.GetStringAsync("InstallationInfo/name");
        Guid.TryParse(identity, out var username);

        return new UnattendedInstallationDto { InstallationId = installationId, Username = username, Name = name };
    }

    public async Task<bool> GetConnectionStatus(CancellationToken cancellationToken)
    {
        _logger.LogDebug("Getting connection status");
        // Connection status shares the liveLinkNotification path, without a topic segment.
        using var response = await _httpClient.GetAsync("liveLinkNotification", cancellationToken);
        await response.CheckForHttpErrors();
        
        // This read does not take the cancellation token.
        var isConnected = await response.Content.ReadFromJsonAsync<bool>();

        return isConnected;
    }

    public async Task PostDesktopNotification(NotificationDto notification, CancellationToken cancellationToken)
    {
        _logger.LogDebug("Posting notification for service {ServiceName}", notification.Title);
        var endpoint = "notification";
        using var response = await _httpClient
            .PostAsJsonAsync(endpoint, notification, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task<EncryptedMessageDto?> EncryptMessage(MessageDto message, CancellationToken cancellationToken)
    {
        _logger.LogDebug("Encrypting message");

        using var response = await _httpClient.PostAsJsonAsync("Cryptography/Encrypt", message, cancellationToken);
        await response.CheckForHttpErrors();

        var encryptedMessageDto = await response.Content.ReadFromJsonAsync<EncryptedMessageDto>(cancellationToken);

        return encryptedMessageDto;
    }

    public async Task<MessageDto?> DecryptMessage(EncryptedMessageDto encryptedMessage, CancellationToken cancellationToken)
    {
        _logger.LogDebug("Decrypting message");

        using var response = await _httpClient.PostAsJsonAsync("Cryptography/Decrypt", encryptedMessage, cancellationToken);
        await response.CheckForHttpErrors();

        var message = await response.Content.ReadFromJsonAsync<MessageDto>(cancellationToken);

        return message;
    }

}
