using Grpc.Core;
using IxdeTec.Client.Shared.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using static IxdeTec.Client.KestrelPort.KestrelPort;

namespace IxdeTec.Client.Shared.Infrastructure;

/// <summary>
/// Asks the Ship API for the port kept for this server and points the Kestrel endpoint
/// "KestrelListenUrl" at it, through the program's CustomConfigurationSource, and asks again every
/// few seconds so a changed port moves the endpoint; a port of 0 means none is kept and leaves the
/// endpoint as it is.
/// </summary>
public class KestrelPortUpdateService : BackgroundService
{
    public const string ListenUrlKey = "Kestrel:Endpoints:KestrelListenUrl:Url";
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly string _serverName;
    private readonly KestrelPortClient _client;
    private readonly IConfiguration _configuration;
    private readonly ILogger<KestrelPortUpdateService> _logger;

    public KestrelPortUpdateService(string serverName, KestrelPortClient client, IConfiguration configuration,
        ILogger<KestrelPortUpdateService> logger)
    {
        _serverName = serverName;
        _client = client;
        _configuration = configuration;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var reply = await _client.GetKestrelPortAsync(
                    new KestrelPort.GetKestrelPortRequest { ServerName = _serverName },
                    cancellationToken: stoppingToken);
                if (reply.Port > 0 && _configuration[ListenUrlKey] != $"http://*:{reply.Port}")
                    SetListenUrl($"http://*:{reply.Port}");
                else if (reply.Port <= 0)
                    _logger.LogWarning("No Kestrel port is set for {ServerName}", _serverName);
            }
            catch (RpcException e)
            {
                _logger.LogWarning("Kestrel port for {ServerName} not available yet: {Status}", _serverName, e.Status);
            }

            await Task.Delay(RetryDelay, stoppingToken);
        }
    }

    private void SetListenUrl(string url)
    {
        var provider = (_configuration as IConfigurationRoot)?.Providers.OfType<CustomConfigurationProvider>()
            .FirstOrDefault() ?? throw new InvalidOperationException(
                "The Kestrel port update needs a CustomConfigurationSource in the program's configuration.");
        _logger.LogInformation("Kestrel listens on {Url} for {ServerName}", url, _serverName);
        provider.Update(ListenUrlKey, url);
    }
}
