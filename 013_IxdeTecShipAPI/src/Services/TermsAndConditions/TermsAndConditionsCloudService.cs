using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using IxdeTec.Ship.Application.Dtos.Internet.Login;
using IxdeTec.Ship.Application.Services.TermsAndConditions;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.DependencyInjection;

namespace IxdeTec.Ship.API.Services.TermsAndConditions;

/// <summary>
/// Service responsible for communicating with the cloud regarding terms and conditions management.
/// Handles fetching latest terms and conditions from the cloud and updating the local service.
/// </summary>
public class TermsAndConditionsCloudService : ITermsAndConditionsCloudService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<TermsAndConditionsCloudService> _logger;
    private const string FileName = "TermsAndConditions.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Initializes a new instance of the TermsAndConditionsCloudService class.
    /// </summary>
    /// <param name="serviceProvider">The service provider for resolving dependencies.</param>
    /// <param name="httpClientFactory">The HTTP client factory for making cloud requests.</param>
    /// <param name="logger">The logger instance for logging operations.</param>
    public TermsAndConditionsCloudService(
        IServiceProvider serviceProvider,
        IHttpClientFactory httpClientFactory,
        ILogger<TermsAndConditionsCloudService> logger)
    {
        _serviceProvider = serviceProvider;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Publishes an accept event for the provided revision to the cloud for auditing purposes.
    /// Despite the naming, it does not mutate the local terms-and-conditions state.
    /// </summary>
    /// <param name="userId">The local user id that accepted the terms.</param>
    /// <param name="revision">The terms and conditions revision that was accepted.</param>
    /// <param name="cancellationToken">Token to cancel the operation if needed.</param>
    /// <returns>
    /// True if the audit message was successfully sent to the cloud; otherwise false.
    /// </returns>
    public async Task<bool> Accept(long userId, string revision, CancellationToken cancellationToken = default)
    {
        try
        {
            // Any failure, including token or URL lookup, is logged and turned into false, so
            // acceptance never throws to the caller.
            using var httpClient = await CreateLinkPlatformHttpClient();
            await PublishAcceptRevisionToCloud(httpClient, userId, revision, cancellationToken);

        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to post terms-and-conditions accept for user={userId} on revision={revision}", userId, revision);
            return false;
        }

        _logger.LogInformation("Published audit message for terms-and-conditions accept for user={userId} on revision={revision}", userId, revision);
        return true;
    }

    /// <summary>
    /// Loads the terms and conditions from the last run of the application.
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the operation if needed.</param>
    /// <returns>
    /// A task representing the operation.
    /// </returns>
    public async Task LoadTermsAndConditionsFromDisk(CancellationToken cancellationToken = default)
    {
        try
        {
            // A missing cache file is a normal first run and leaves the service state unchanged.
            if (!File.Exists(FileName))
                return;

            var json = await File.ReadAllTextAsync(FileName, cancellationToken);
            var termsAndConditions = JsonSerializer.Deserialize<TermsAndConditionsDto>(json, JsonOptions);
            if (termsAndConditions is not null)
            {
                // Update the terms and conditions service with the loaded data
                using var scope = _serviceProvider.CreateScope();
                var termsAndConditionsService = scope.ServiceProvider
                    .GetRequiredService<ITermsAndConditionsService>();

                await termsAndConditionsService.UpdateTermsAndConditions(
                    termsAndConditions.RevisionId,
                    termsAndConditions.Content,
                    cancellationToken);

                _logger.LogInformation(
                    "[{ClassName}] loaded terms and conditions from last run. Revision: {RevisionId}",
                    nameof(TermsAndConditionsService),
                    termsAndConditions.RevisionId);
            }
        }
        catch (FileNotFoundException)
        {
            _logger.LogInformation("[{ClassName}] no cached terms and conditions found", nameof(TermsAndConditionsService));
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex,
                "[{ClassName}] Failed to deserialize cached terms and conditions from JSON: {Error}",
                nameof(TermsAndConditionsService),
                ex.Message);

            // If the file is corrupted, delete it
            if (File.Exists(FileName))
                File.Delete(FileName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[{ClassName}] Failed to load cached terms and conditions: {Error}",
                nameof(TermsAndConditionsService),
                ex.Message);
        }
    }

    /// <summary>
    /// Checks for updates on the cloud and updates the local terms and conditions if a newer version exists.
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the operation if needed.</param>
    /// <returns>
    /// A task representing the operation.
    /// </returns>
    public async Task<bool> CheckAndUpdateTermsAndConditions(CancellationToken cancellationToken = default)
    {
        try
        {
            // One scope covers both reading the local revision and updating it, so the same
            // service instance sees both steps.
            using var scope = _serviceProvider.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<ITermsAndConditionsService>();
                
            using var httpClient = await CreateLinkPlatformHttpClient();

            var cloudRevision = await GetLatestRevisionFromCloud(httpClient, cancellationToken);
            var (localRevision, _) = await service.GetTermsAndConditions(cancellationToken);

            // Check if we need to update
            if (cloudRevision == localRevision)
            {
                _logger.LogDebug("[{Service}] Terms and conditions already up to date at revision {Revision}",
                    nameof(TermsAndConditionsCloudService), localRevision);
                // Returning true here means "in sync", not "changed"; callers cannot tell the two
                // apart from the result.
                return true;
            }

            _logger.LogInformation("[{Service}] Terms and conditions revision changed from {LocalRevision} to {CloudRevision}",
                nameof(TermsAndConditionsCloudService), localRevision, cloudRevision);

            // Get the latest version from cloud
            var cloudPack = await GetLatestTermsAndConditionsFromCloud(httpClient, cancellationToken)
            ?? throw new InvalidOperationException("Empty response from terms-and-conditions cloud-endpoint");

            // Update the service
            await service.UpdateTermsAndConditions(cloudPack.RevisionId, cloudPack.Content, cancellationToken);

            _logger.LogInformation("[{Service}] Successfully updated terms and conditions service to revision {Revision}",
                nameof(TermsAndConditionsCloudService), cloudPack.RevisionId);

            // Save the new terms and conditions to disk
            await SaveTermsAndConditionsToDisk(cloudPack, cancellationToken);
            return true;
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogError(httpEx, 
                "[{Service}] HTTP error while checking for terms and conditions updates: {Message}",
                nameof(TermsAndConditionsCloudService), httpEx.Message);
            return false;
        }
        catch (JsonException jsonEx)
        {
            _logger.LogError(jsonEx, 
                "[{Service}] JSON deserialization error while processing terms and conditions: {Message}",
                nameof(TermsAndConditionsCloudService), jsonEx.Message);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, 
                "[{Service}] Unexpected error while updating terms and conditions: {Message}",
                nameof(TermsAndConditionsCloudService), ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Creates an HTTP client configured for Link Platform API communication.
    /// </summary>
    /// <returns>An HTTP client configured with authentication and base address.</returns>
    /// <exception cref="ArgumentNullException">Thrown when the LanvoTec service is not available.</exception>
    private async Task<HttpClient> CreateLinkPlatformHttpClient()
    {
        var dpService = _serviceProvider.GetRequiredService<ILanvoTecClientService>()
                        ?? throw new ArgumentNullException(nameof(ILanvoTecClientService));

        var token = await dpService.GetToken();
        var client = _httpClientFactory.CreateClient();

        // ??= keeps any base address already set on the factory client and looks up the server URL
        // only when none is set.
        client.BaseAddress ??= await dpService.GetServerUrl("nc-client-public-api");
        _logger.LogDebug("[{Service}] Built HTTP client with server address {ServerAddress}",
            nameof(TermsAndConditionsCloudService),
            client.BaseAddress);

        // A fresh token is fetched and set on each new client, so callers must not reuse a client
        // across long pauses.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// Gets the latest terms and conditions revision from the cloud.
    /// </summary>
    /// <param name="client">The HTTP client to use for the request.</param>
    /// <param name="cancellationToken">Token to cancel the operation if needed.</param>
    /// <returns>
    /// A task representing the operation. The task result contains the latest revision string from the cloud.
    /// </returns>
    private static async Task<string> GetLatestRevisionFromCloud(HttpClient client, CancellationToken cancellationToken)
    {
        // TrimEnd avoids a double slash when the base address ends with "/"; if BaseAddress is
        // null the url becomes a relative path.
        var url = $"{client.BaseAddress?.ToString().TrimEnd('/')}/api/v1/Installation/TermsAndConditions/Revision";
        using var response = await client.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        var revision = await response.Content.ReadFromJsonAsync<string>(cancellationToken);
        // A JSON null body is mapped to an empty string, which then differs from any non-empty
        // local revision and forces a full fetch.
        return revision ?? string.Empty;
    }

    /// <summary>
    /// Publishes an accept-revision event to the cloud endpoint.
    /// </summary>
    /// <param name="client">The HTTP client to use for the request.</param>
    /// <param name="userId">The local user id that accepted the revision.</param>
    /// <param name="revision">The accepted terms and conditions revision.</param>
    /// <param name="cancellationToken">Token to cancel the operation if needed.</param>
    /// <returns>A task representing the operation.</returns>
    private static async Task PublishAcceptRevisionToCloud(HttpClient client, long userId, string revision, CancellationToken cancellationToken)
    {
        var url = $"{client.BaseAddress?.ToString().TrimEnd('/')}/api/v1/Installation/TermsAndConditions/User/{userId}";
        // AcceptedAt is the ship's UTC clock at send time, not the moment the user accepted.
        var payload = new StringContent(
            JsonSerializer.Serialize(new { Revision = revision, AcceptedAt = DateTime.UtcNow }),
            Encoding.UTF8,
            "application/json");

        using var response = await client.PostAsync(url, payload, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Gets the latest terms and conditions from the cloud.
    /// </summary>
    /// <param name="client">The HTTP client to use for the request.</param>
    /// <param name="cancellationToken">Token to cancel the operation if needed.</param>
    /// <returns>
    /// A task representing the operation. The task result contains the latest terms and conditions DTO from the cloud.
    /// </returns>
    private static async Task<TermsAndConditionsDto?> GetLatestTermsAndConditionsFromCloud(HttpClient client, CancellationToken cancellationToken)
    {
        var url = $"{client.BaseAddress?.ToString().TrimEnd('/')}/api/v1/Installation/TermsAndConditions";
        using var response = await client.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        var termsAndConditions = await response.Content.ReadFromJsonAsync<TermsAndConditionsDto>(cancellationToken);

        return termsAndConditions;
    }

    /// <summary>
    /// Saves the terms and conditions to disk for persistence across application restarts.
    /// </summary>
    /// <param name="termsAndConditions">The terms and conditions to save.</param>
    /// <param name="cancellationToken">Token to cancel the operation if needed.</param>
    private async Task SaveTermsAndConditionsToDisk(TermsAndConditionsDto termsAndConditions, CancellationToken cancellationToken)
    {
        // Save errors are only logged, so a failed write never turns a successful update into a
        // false result.
        try
        {
            var json = JsonSerializer.Serialize(termsAndConditions, JsonOptions);
            // The file name is relative, so the cache lands in the process working directory, the
            // same place LoadTermsAndConditionsFromDisk reads from.
            await File.WriteAllTextAsync(FileName, json, cancellationToken);

            _logger.LogInformation("[{Service}] Saved terms and conditions to disk. Revision: {Revision}",
                nameof(TermsAndConditionsCloudService), termsAndConditions.RevisionId);
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning(ex, "[{Service}] Permission denied writing terms and conditions file: {Error}",
                nameof(TermsAndConditionsCloudService), ex.Message);
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "[{Service}] IO error writing terms and conditions file: {Error}",
                nameof(TermsAndConditionsCloudService), ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[{Service}] Failed to save terms and conditions to disk: {Error}",
                nameof(TermsAndConditionsCloudService), ex.Message);
            // Continue execution - failing to save to disk shouldn't break the main functionality
        }
    }
}
