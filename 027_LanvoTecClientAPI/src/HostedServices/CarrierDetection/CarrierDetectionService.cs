/*
 * Runs a background loop that every 60 seconds opens a TCP connection to each configured carrier
 * endpoint in parallel. Exactly one endpoint accepting makes that carrier the active one; zero or
 * several accepting both resolve to "Unknown". A change is pushed through the container only when
 * the resolved provider name differs from the previous cycle's. While no carriers are configured,
 * Unknown is published only once. CarrierInfo is the entry type shared with the container and the
 * handlers.
 */
using LanvoTec.Client.API.Infrastructure.Messages;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.HostedServices.CarrierDetection
{
  public class CarrierDetectionService : BackgroundService
  {
    private readonly ILogger<CarrierDetectionService> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly CarrierDetectionContainer _carrierDetectionContainer;
    private CarrierInfo _currentProvider;
    /// <summary>
    /// Becomes true on the first cycle with an empty container, so SetUnknownCarrier is not
    /// repeated. It is cleared as soon as carriers exist again.
    /// </summary>
    private bool _hasReportedNoCarriers = false;

    public CarrierDetectionService(IServiceProvider serviceProvider, CarrierDetectionContainer carrierDetectionContainer, ILogger<CarrierDetectionService> logger)
    {
      _carrierDetectionContainer = carrierDetectionContainer;
      _serviceProvider= serviceProvider;
      _logger = logger;
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
      return base.StartAsync(cancellationToken);
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
      return base.StopAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
      // Yielding lets ExecuteAsync return to the host immediately, so the host's startup is not
      // held up by the first probe cycle.
      await Task.Yield();
      TimeSpan delay = TimeSpan.FromSeconds(60);

      while(!stoppingToken.IsCancellationRequested ) {
        // ToArray starts every probe once. Without it, the deferred Select would open new
        // connections each time the sequence is enumerated below.
        var tasks = _carrierDetectionContainer
          .GetAll()
          .Select(p => DoConnect(p))
          .ToArray();

        if(!tasks.Any())
        {
          if (!_hasReportedNoCarriers)
          {
            await _carrierDetectionContainer.SetUnknownCarrier();
          }
          // Clearing the current provider makes the next populated cycle compare against
          // "Unknown".
          _currentProvider = null;
          _hasReportedNoCarriers = true;
          await Task.Delay(delay, stoppingToken);
          continue;
        }

        _hasReportedNoCarriers = false;
        await Task.WhenAll(tasks);
        _logger.LogDebug("Checking carriers: {Providers}",
          _carrierDetectionContainer
          .GetAll()
          .Select(c => c.ProviderName));

        // The tasks have all completed by this point, so Result does not block. This query is
        // re-run for each use below.
        var successfulProviders = tasks
          .Where(t => t.Result.IsAvailable)
          .Select(t => t.Result.CarrierInfo);

        _logger.LogDebug("Succeed with these Carriers: {Providers}", successfulProviders.Select(c => c.ProviderName));

        var oldProvider = _currentProvider?.ProviderName ?? "Unknown";
        CarrierInfo info = default;
        // For example, with three carriers where A and B accept, the count is 2 and info stays
        // null. If A was current, the change from A to "Unknown" is published.
        var successfulProviderCount = successfulProviders.Count();
        if (successfulProviderCount == 1)
        {
          info = successfulProviders.First();
        }
        if (successfulProviderCount == 0)
        {
          _logger.LogWarning("Could not find any open ports on this run; There might be no internet available");
        }
        if (successfulProviderCount > 1)
        {
          _logger.LogWarning("Found more than 1 open ports; This might be due to incorrect infrastructure configuration");
        }

        var newProvider = info?.ProviderName ?? "Unknown";

        // Carriers are compared by ProviderName, not Id, so a switch between two carriers with the
        // same name is not reported.
        if (oldProvider != newProvider)
        {
          _logger.LogInformation("Detected carrier change from {PreviousProvider} to {CurrentProvider}", oldProvider, newProvider);
          _currentProvider = info;
          var currentProvider = _currentProvider?.Id ?? Guid.Empty;
          var configuredProviders = _carrierDetectionContainer.GetAll().Select(p => p.Id).ToList();

          if (currentProvider != Guid.Empty)
          {
            await _carrierDetectionContainer.SetActiveCarrier(currentProvider, newProvider);
          }
          else
          {
            await _carrierDetectionContainer.SetUnknownCarrier();
          }
        }

        await Task.Delay(delay, stoppingToken);
      }
    }

    /// <summary>
    /// Any exception, whether the connection is refused, unreachable or times out at the socket
    /// level, counts as unavailable. A linger time of zero makes Close reset the connection at once
    /// instead of leaving it in TIME_WAIT.
    /// </summary>
    private async Task<(CarrierInfo CarrierInfo, bool IsAvailable)> DoConnect(CarrierInfo carrier)
    {
      _logger.LogTrace("Connecting to endpoint {IpAddress}:{Port} when doing Carrier Detection", carrier.IpAddress.ToString(), carrier.Port);
      try
      {
        using var client = new TcpClient();
        client.LingerState = new LingerOption(true, 0);
        await client.ConnectAsync(carrier.IpAddress, carrier.Port);
        client.Close();
        return (carrier, true);
      }
      catch (Exception e)
      {
        return (carrier, false);
      }
    }
  }

  /// <summary>
  /// Id, name and endpoint are fixed at construction. ConfigurationId is assigned afterwards by the
  /// configuration handler so that entries can be found by their source configuration.
  /// </summary>
  public class CarrierInfo
  {
    public Guid Id { get; }
    public string ProviderName { get; }
    public string CarrierName { get; set; }
    public Guid ConfigurationId { get; set; }
    public System.Net.IPAddress IpAddress { get; }
    public int Port { get; }

    public CarrierInfo(Guid id, string providerName, string carrierName, System.Net.IPAddress ipAddress, int port)
    {
      Id = id;
      Port = port;
      IpAddress = ipAddress;
      ProviderName = providerName;
      CarrierName = carrierName;
    }
  }
}
