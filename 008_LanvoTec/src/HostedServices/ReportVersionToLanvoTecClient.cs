/*
 * Sends the service version from IFetchVersion, with the service name and assembly version from
 * ServiceOptions, to the LanvoTec client once when the host starts. Each attempt resolves its
 * services in a new DI scope. An HttpRequestException from either call is retried, so the work
 * ends only on success or shutdown. Any other failure is logged as an error and not thrown, so the
 * host keeps running.
 */
using System.Reflection;
using LanvoTec.Options;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Services.FetchVersionService;
using LanvoTec.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LanvoTec.HostedServices;

/// <summary>
/// Reports the service's .version and assembly product version to the LanvoTec client once at
/// start, retrying while the client can't be reached.
/// </summary>
public class ReportVersionToLanvoTecClient : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IOptions<ServiceOptions> _options;
    private readonly ILogger<ReportVersionToLanvoTecClient> _logger;

    public ReportVersionToLanvoTecClient(IServiceProvider serviceProvider, IOptions<ServiceOptions> options,
        ILogger<ReportVersionToLanvoTecClient> logger)
    {
        _serviceProvider = serviceProvider;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The filter accepts every HttpRequestException and null sets no attempt limit, so only
        // success or cancellation stops the retries; 5 is the backoff base in seconds.
        var retryPolicy = new RetryPolicy<HttpRequestException>("report version to LanvoTec client", _logger,
            _ => true, maxRetryAttempts: null, backoffSeconds: 5);
        try
        {
            await retryPolicy.ExecuteAsync(async token =>
            {
                // A new scope per attempt creates the scoped services again for each try and
                // disposes them when that attempt ends.
                using var scope = _serviceProvider.CreateScope();
                var version = await scope.ServiceProvider.GetRequiredService<IFetchVersion>().GetServiceVersion();
                // Prefers the informational version, which can carry more than the numeric
                // version, and falls back to the assembly's numeric version; both are null when no
                // assembly is configured.
                var assemblyVersion = _options.Value.Assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                    ?? _options.Value.Assembly?.GetName().Version?.ToString();
                await scope.ServiceProvider.GetRequiredService<ILanvoTecClientService>()
                    .PutServiceInformation(version, _options.Value.ServiceName, assemblyVersion, token);
            }, stoppingToken);
            _logger.LogInformation("Version of {ServiceName} reported to LanvoTec client", _options.Value.ServiceName);
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            // Reached only while the host is not stopping; an exception thrown during shutdown
            // passes through uncaught, so cancellation is not logged as a failure.
            _logger.LogError(ex, "Failed to report version of {ServiceName} to LanvoTec client", _options.Value.ServiceName);
        }
    }
}
