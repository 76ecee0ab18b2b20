/*
 * Describes the network control client settings as JSON-mapped objects and loads them from a file.
 * NetworkControlClientConfigCommon asks the mediator for the data folder through GetDataDirQuery.
 * It joins that folder with the fixed name NetworkControlClientConfig.json and deserializes the
 * file into NetworkControlClientConfig, whose LiveTraffic section comes from the
 * "liveTrafficConfiguration" key.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Common.Domain.Queries;
using MediatR;

namespace IxdeTec.Ship.Common.Domain.NetworkControl;

public class NetworkControlClientConfig : INetworkControlClientConfig
{

    [JsonPropertyName("liveTrafficConfiguration")]
    public LiveTrafficConfig LiveTraffic { get; init; }
}

public class LiveTrafficConfig : ILiveTrafficConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    [JsonPropertyName("reportingIntervalMin")]
    public int ReportingIntervalMin { get; init; }
}

public class NetworkControlClientConfigCommon
{
    private readonly IMediator _mediator;

    public NetworkControlClientConfigCommon(IMediator mediator)
    {
        _mediator = mediator;
    }

    public async Task<string> GetConfigPath(CancellationToken cancellationToken)
    {
        try
        {
            // GetDataDirQuery's handler throws NotImplementedException off Windows when no DataDir
            // setting exists; that case falls back to the per-user ApplicationData folder, and any
            // other failure propagates.
            string dir = await _mediator.Send(new GetDataDirQuery(), cancellationToken);
            return Path.Combine(dir, "NetworkControlClientConfig.json");
        }
        catch (NotImplementedException)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NetworkControlClientConfig.json");
        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task<INetworkControlClientConfig?> LoadConfigurationAsync(CancellationToken cancellationToken)
    {
        string? configPath = await GetConfigPath(cancellationToken);

        // A missing file is not an error, so callers get null and must handle it.
        if (!File.Exists(configPath))
        {
            return null;
        }

        string configContent = await File.ReadAllTextAsync(configPath, cancellationToken);
        // Properties bind only by their JsonPropertyName keys, case-sensitively by default, and
        // unknown keys are skipped; a file containing just null yields null.
        return System.Text.Json.JsonSerializer.Deserialize<NetworkControlClientConfig>(configContent);
    }
}
