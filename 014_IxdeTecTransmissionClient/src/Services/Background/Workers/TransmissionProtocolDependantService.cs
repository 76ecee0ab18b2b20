/*
 * Base class for background workers that should run only when the transmission protocol cache
 * reports the new protocol. StartAsync checks the cache through a short-lived scope and skips
 * starting the worker otherwise. StopAsync adds a log line before the normal shutdown.
 */
using IxdeTec.Transmission.Client.Services.MemoryCache.TransmissionProtocol;
using Microsoft.Extensions.Hosting;

namespace IxdeTec.Transmission.Client.Services.Background.Workers;

public abstract class TransmissionProtocolDependantService : BackgroundService
{
    protected readonly IServiceProvider ServiceProvider;
    protected readonly ILogger<TransmissionProtocolDependantService> Logger;

    protected TransmissionProtocolDependantService(
        IServiceProvider serviceProvider,
        ILogger<TransmissionProtocolDependantService> logger)
    {
        ServiceProvider = serviceProvider;
        Logger = logger;
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        using var scope = ServiceProvider.CreateScope();
        var transmissionProtocolCache = scope.ServiceProvider
            .GetRequiredService<ITransmissionProtocolCache>();

        // If this check fails, base.StartAsync is never called, so the subclass's ExecuteAsync
        // never runs. The decision is made once, at startup.
        if (transmissionProtocolCache.UsesNewTransmissionProtocol())
        {
            await base.StartAsync(cancellationToken);
        }
    }
    
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        Logger.LogInformation($"[{GetType().Name}] Service is stopping.");
        await base.StopAsync(cancellationToken);
    }
}
