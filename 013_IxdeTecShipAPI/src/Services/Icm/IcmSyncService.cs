/*
 * Handles a manual sync request. It checks, in order, that instant mode is on, that the tracked
 * client is connected and that the live connection is in progress, then asks the client to sync.
 * Each failed check returns its own outcome without contacting the client. Once the request is
 * sent, pending uploads are flushed in the background, so the caller gets Accepted at once.
 */
using IxdeTec.Ship.API.Services;
using IxdeTec.Ship.Application.Cache;
using IxdeTec.Ship.Application.Domain.ManualConnect.Queries;
using IxdeTec.Ship.Application.Dtos.LiveConnection;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace IxdeTec.Ship.API.Services.Icm;

public class IcmSyncService
{
    /// <summary>
    /// Upper bound for the background upload flush; application shutdown can cancel it sooner.
    /// </summary>
    private static readonly TimeSpan UploadFlushTimeout = TimeSpan.FromMinutes(2);

    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly IShipApiCacheProvider _shipApiCacheProvider;
    private readonly IIcmStatusTracker _tracker;
    private readonly IcmClient _icmClient;
    private readonly IHostApplicationLifetime _applicationLifetime;
    private readonly ILogger<IcmSyncService> _logger;

    public IcmSyncService(
        IServiceScopeFactory serviceScopeFactory,
        IShipApiCacheProvider shipApiCacheProvider,
        IIcmStatusTracker tracker,
        IcmClient icmClient,
        IHostApplicationLifetime applicationLifetime,
        ILogger<IcmSyncService> logger)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _shipApiCacheProvider = shipApiCacheProvider;
        _tracker = tracker;
        _icmClient = icmClient;
        _applicationLifetime = applicationLifetime;
        _logger = logger;
    }

    public async Task<IcmSyncResult> RequestSyncAsync(string requestedBy, CancellationToken ct)
    {
        await using var scope = _serviceScopeFactory.CreateAsyncScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

        var instantModeStatus = await mediator.Send(new GetInstantModeStatusQuery(), ct);
        // A null status counts as off, since null?.TurnedOn is not true.
        if (instantModeStatus?.TurnedOn != true)
        {
            return new IcmSyncResult(IcmSyncOutcome.IcmOff);
        }

        if (!_tracker.GetSnapshot().ClientConnected)
        {
            return new IcmSyncResult(IcmSyncOutcome.ClientNotConnected);
        }

        var liveConnection = await _shipApiCacheProvider.GetLiveConnectionAsync();
        if (liveConnection?.Status != Application.Dtos.Connection.ConnectionStatus.ConnectionInProgress)
        {
            return new IcmSyncResult(IcmSyncOutcome.Offline);
        }

        // Captured before the send, so the reported time does not include its latency.
        var requestedAtUtc = DateTime.UtcNow;
        var sent = await _icmClient.SyncNowAsync(requestedBy, ct);
        if (!sent)
        {
            // A false return from SyncNowAsync is reported as the client not being connected, the
            // same outcome as the tracker check.
            return new IcmSyncResult(IcmSyncOutcome.ClientNotConnected);
        }

        // Not awaited: the flush runs on the thread pool and creates its own scope, because this
        // method's scope is disposed when it returns.
        _ = Task.Run(FlushUploadsAsync);

        _logger.LogInformation("[{ClassName}] Sync requested by {RequestedBy}.",
            nameof(IcmSyncService), requestedBy);

        return new IcmSyncResult(IcmSyncOutcome.Accepted, requestedAtUtc);
    }

    private async Task FlushUploadsAsync()
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_applicationLifetime.ApplicationStopping);
        cts.CancelAfter(UploadFlushTimeout);
        try
        {
            await using var scope = _serviceScopeFactory.CreateAsyncScope();
            var uploadExecutor = scope.ServiceProvider.GetRequiredService<IUploadExecutor>();
            await uploadExecutor.ExecuteAsync(cts.Token);
        }
        catch (Exception ex)
        {
            // Failures, including the timeout or a shutdown cancellation, are only logged, because
            // nothing awaits this task.
            _logger.LogWarning("[{ClassName}] Upload flush after sync request failed: {ExceptionMessage}",
                nameof(IcmSyncService), ex.Message);
        }
    }
}
