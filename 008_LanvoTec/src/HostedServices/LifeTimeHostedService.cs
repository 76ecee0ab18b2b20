/*
 * Writes one information log line, tagged with the registered service name and version, when the
 * host has started, when it begins stopping and when it has stopped. StartAsync only attaches
 * callbacks to the host lifetime tokens and returns at once. StopAsync does nothing, because the
 * stopping and stopped lines come from those callbacks.
 */
using LanvoTec.RunAsService;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LanvoTec.HostedServices;

/// <summary>
/// Logs the service's start and stop with the registered ServiceInfo.
/// </summary>
public class LifeTimeHostedService : IHostedService
{
    private readonly ILogger<LifeTimeHostedService> _logger;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ServiceInfo _serviceInfo;

    public LifeTimeHostedService(ILogger<LifeTimeHostedService> logger, IHostApplicationLifetime lifetime, ServiceInfo serviceInfo)
    {
        _logger = logger;
        _lifetime = lifetime;
        _serviceInfo = serviceInfo;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Hooked to ApplicationStarted rather than logged here, so the started line appears only
        // after every hosted service has started.
        _lifetime.ApplicationStarted.Register(() => _logger.LogInformation("{ServiceName} {Version} started", _serviceInfo.ServiceName, _serviceInfo.Version));
        _lifetime.ApplicationStopping.Register(() => _logger.LogInformation("{ServiceName} {Version} stopping", _serviceInfo.ServiceName, _serviceInfo.Version));
        _lifetime.ApplicationStopped.Register(() => _logger.LogInformation("{ServiceName} {Version} stopped", _serviceInfo.ServiceName, _serviceInfo.Version));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
