/*
 * Keeps the local Network Control live traffic settings in line with a remote configuration.
 * SyncConfigurationAsync fetches that configuration over HTTP with a bearer token, using a client
 * built by CreateHttpClient, and returns null on any failure. UpdateConfigAsync runs on Windows
 * only and compares the fetched settings with the registry flag and the stored config file. When
 * they differ, it writes the registry first, then the config file, and then asks the Network
 * Control client to refresh from its database. Any failing step returns false, and the steps after
 * it are skipped.
 */
using System.Text.Json;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using IxdeTec.Ship.Common.Domain.NetworkControl;
using LanvoTec.Services.DigitalPlaformClient;
using MediatR;

namespace IxdeTec.Ship.Application.Services.NetworkControl;

/// <summary>
/// Service for managing Network Control configuration
/// </summary>
public class NetworkControlConfigManager(ILogger<NetworkControlConfigManager> logger, IHttpClientFactory httpClientFactory, ILanvoTecClientService lanvoTecService, IServiceProvider serviceProvider, INetworkControlClient ncClient, IMediator mediator) : INetworkControlConfigManager
{


    public async Task<INetworkControlClientConfig?> SyncConfigurationAsync(CancellationToken stoppingToken)
    {
        try
        {
            var client = await CreateHttpClient();
            // The trailing slash is trimmed from the base address so the path joins with exactly
            // one slash.
            var url = $"{client.BaseAddress?.ToString().TrimEnd('/')}/api/v1/Installation/ClientConfiguration";
            HttpResponseMessage response = await client.GetAsync(url, stoppingToken);
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("[{ClassName}] Failed to get remote configuration, status code: {StatusCode}", nameof(NetworkControlConfigManager), response.StatusCode);
                // A non-success status code is logged and turned into null rather than an
                // exception, the same result callers get when an exception is caught below.
                return null;
            }

            // The response body is deserialized straight into the concrete
            // NetworkControlClientConfig type.
            var newCfg = await response.Content.ReadFromJsonAsync<NetworkControlClientConfig>(stoppingToken);
            return newCfg;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{ClassName}] Failed to sync configuration: {Error}", nameof(NetworkControlConfigManager), ex.Message);
        }

        return null;
    }

    public async Task<bool> UpdateConfigAsync(INetworkControlClientConfig newConfig, CancellationToken cancellationToken)
    {
        try
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                logger.LogInformation("[{ClassName}] Live traffic reporting is not supported on this platform", nameof(NetworkControlConfigManager));
                return false;
            }

            var cfgCommon = new NetworkControlClientConfigCommon(mediator);
            var oldConfig = await cfgCommon.LoadConfigurationAsync(cancellationToken);
            var liveTrafficReportingEnabled = NetworkControlRegistryCommon.CheckLiveTrafficReportingEnabled();
            // Nothing is rewritten, and true is returned, only when the registry's enabled flag
            // equals the remote Enabled value and the remote reporting interval equals the
            // interval in the loaded local config. If either one differs, everything below runs.
            if (liveTrafficReportingEnabled == newConfig.LiveTraffic?.Enabled && newConfig.LiveTraffic!.ReportingIntervalMin == oldConfig?.LiveTraffic.ReportingIntervalMin)
            {
                logger.LogInformation("[{ClassName}] Local config is already matching the remote config", nameof(NetworkControlConfigManager));
                return true;
            }

            logger.LogInformation("[{ClassName}] Local Network Control Config specifies {@localCfg}, but the remote configuration specifies {@RemoteEnabled}... Updating local with remote configuration's values", nameof(NetworkControlConfigManager), oldConfig?.LiveTraffic, newConfig.LiveTraffic);

            // The registry is written before the file, so a registry failure leaves the stored
            // config file untouched and Network Control is not notified.
            var regResult = UpdateRegistry(newConfig);
            if (!regResult)
            {
                logger.LogWarning("[{ClassName}] Failed to update registry, skipping notification to Network Control", nameof(NetworkControlConfigManager));
                return false;
            }


            // Update configuration file
            var cfgpath = await cfgCommon.GetConfigPath(cancellationToken);
            // The whole new configuration is serialized over the config file, replacing its
            // previous contents.
            await File.WriteAllTextAsync(cfgpath, JsonSerializer.Serialize(newConfig), cancellationToken);

            return await NotifyNetworkControl(cancellationToken);

        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{ClassName}] Failed to update configuration: {Error}", nameof(NetworkControlConfigManager), ex.Message);
        }

        return false;
    }

    private async Task<bool> NotifyNetworkControl(CancellationToken stoppingToken)
    {
        var (refreshResult, refreshError) = await ncClient.RefreshFromDb(stoppingToken);
        // Success needs both a true result and no error, so a true result that carries an error
        // still counts as a failure.
        if (!refreshResult || refreshError is not null)
        {
            logger.LogError("[{ClassName}] Failed to notify Network Control: {Error}", nameof(NetworkControlConfigManager), refreshError);
            return false;
        }

        return refreshResult;
    }

    private bool UpdateRegistry(INetworkControlClientConfig config)
    {
        // The platform is checked again here, so this method also returns false off Windows on its
        // own.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            logger.LogWarning("[{ClassName}] Not running on Windows, skipping registry update", nameof(NetworkControlConfigManager));
            return false;
        }

        try
        {
            if (!NetworkControlRegistryCommon.UpdateRegistry(config))
            {
                logger.LogError("[{ClassName}] Failed to update registry key '{RegistryKey}'", nameof(NetworkControlConfigManager), "EnableTrafficLogToFile");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // An exception from the registry helper is logged and turned into false, so
            // UpdateConfigAsync sees the same result as a reported failure.
            logger.LogError(ex, "[{ClassName}] Failed to update registry key '{RegistryKey}': {Error}",
                nameof(NetworkControlConfigManager), "EnableTrafficLogToFile", ex.Message);
            return false;
        }
    }

    private async Task<HttpClient> CreateHttpClient()
    {
        var configService = serviceProvider.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
        var dpService = serviceProvider.GetRequiredService<ILanvoTecClientService>();
        if (dpService == null)
        {
            logger.LogCritical("[{Service}] LanvoTec Service is not available", nameof(NetworkControlConfigManager));
            throw new ArgumentNullException(nameof(dpService));
        }

        // The token comes from the injected service, while the server URL below comes from the
        // instance resolved from the service provider.
        var token = await lanvoTecService.GetToken(false);

        HttpClient client = httpClientFactory.CreateClient();
        // The server URL is fetched only when the factory's client has no base address configured
        // yet.
        client.BaseAddress ??= await dpService.GetServerUrl("nc-client-public-api");
        logger.LogInformation("[{Service}] Using server address {ServerAddress}", nameof(NetworkControlConfigManager), client.BaseAddress);

        // The token obtained above is attached as a Bearer header to every request sent with this
        // client.
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        return client;
    }


}
