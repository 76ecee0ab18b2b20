/*
 * Initializes the SQLite database through the provider when the host starts, logging before and
 * after. Stopping does nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Garrato.BlobStore.Persistence.Sqlite.Providers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Garrato.BlobStore.Client.Service.Services;

public class PrepareDatabaseService : IHostedService
{
    private readonly ISqliteProvider _provider;
    private readonly ILogger<PrepareDatabaseService> _logger;

    public PrepareDatabaseService(ISqliteProvider provider, ILogger<PrepareDatabaseService> logger)
    {
        _provider = provider;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Initializing database...");
        // No exception is caught here, so a failed initialization propagates out of StartAsync.
        await _provider.InitializeDatabase();
        _logger.LogInformation("Database initialized");
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
