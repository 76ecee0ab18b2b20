/*
 * Runs once at host startup to fill in derived blob store settings on the BlobStoreOptions
 * resolved from a DI scope. It first picks the upstream base address: application options win,
 * then any value already in BlobStoreOptions, and only when both are null is the LanvoTec client
 * service queried, retrying without limit. It then sets the upstream URI, the chunk store
 * directory, the SQLite connection string and the two batch sizes on that options object.
 * StopAsync does nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Services.DigitalPlaformClient;
using Garrato.BlobStore.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

namespace Garrato.BlobStore.Client.Service.Services;

public class ConfigureBlobStoreService : IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ApplicationOptions _options;
    private readonly ILogger<ConfigureBlobStoreService> _logger;
    private readonly AsyncRetryPolicy _retryPolicy;

    public ConfigureBlobStoreService(
        IServiceProvider serviceProvider,
        ApplicationOptions options,
        ILogger<ConfigureBlobStoreService> logger)
    {
        _serviceProvider = serviceProvider;
        _options = options;
        _logger = logger;

        // Delay grows one second per attempt and is capped at 10: attempts 1 to 10 wait 1 to 10
        // seconds, then every later retry waits 10 seconds; failures are logged only at Debug
        // level.
        _retryPolicy = Policy.Handle<Exception>().WaitAndRetryForeverAsync(
            counter => TimeSpan.FromSeconds(Math.Min(counter, 10)),
            (exception, timespan) =>
            {
                logger.LogDebug(
                    exception,
                    $"Error: {exception.Message} when trying to communicate with LanvoTec.Client. Sleeping {timespan.TotalSeconds} seconds before retrying.");
            });
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Configuring BlobStoreService");

        using var scope = _serviceProvider.CreateScope();
        var client = scope.ServiceProvider.GetRequiredService<ILanvoTecClientService>();
        var configuration = scope.ServiceProvider.GetRequiredService<BlobStoreOptions>();

        var basePath = await GetBasePath(configuration, client);


        var uriBuilder = new UriBuilder(basePath)
        {
            Path = "api/dp-blobstore-public-service"
        };

        configuration.UpstreamBlobStore = uriBuilder.Uri;

        _logger.LogInformation(
            "UpstreamBlobStore set to {UpstreamBlobStore}",
            configuration.UpstreamBlobStore);

        var chunkStoreBasePath = _options.ChunkStoreBasePath ?? configuration.ChunkStoreBasePath ?? "/";
        // The trailing slash makes the appended names become children of the base path, so "data"
        // yields "data/ChunkStore/" rather than "dataChunkStore/".
        if (!chunkStoreBasePath.EndsWith('/'))
        {
            chunkStoreBasePath += "/";
        }

        // Slashes are converted to the platform separator, so on Windows "data/ChunkStore/"
        // becomes "data\ChunkStore\".
        configuration.ChunkStorePath = (chunkStoreBasePath + "ChunkStore/").Replace('/', System.IO.Path.DirectorySeparatorChar);

        _logger.LogInformation("ChunkStorePath set to {ChunkStorePath}", System.IO.Path.GetFullPath(configuration.ChunkStorePath));

        // The database file sits beside the ChunkStore directory under the same base path.
        configuration.BlobStorePersistence = ("Data Source=" + chunkStoreBasePath + "ChunkStore.db; Pooling=True;").Replace('/', System.IO.Path.DirectorySeparatorChar);

        // ??= keeps any batch size already configured; only a null one falls back to application
        // options, then the constant.
        configuration.TransferChunkBatchSize ??= _options.TransferChunkBatchSize ?? ApplicationConstants.TransferChunkBatchSize;
        configuration.ChunkExistenceBatchSize ??= _options.ChunkExistenceBatchSize ?? ApplicationConstants.ChunkExistenceBatchSize;
    }

    private async Task<Uri> GetBasePath(BlobStoreOptions configuration, ILanvoTecClientService clientService)
    {
        return _options.UpstreamBlobStore ??
               configuration.UpstreamBlobStore ??
               await _retryPolicy.ExecuteAsync(
                   async () =>
                   {
                       return await clientService.GetServerUrl(string.Empty, false);
                   });
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
