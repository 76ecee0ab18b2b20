using IxdeTec.Client.LiveConnection;
using IxdeTec.Ship.Application.Cache;
using IxdeTec.Ship.Application.Dtos.LiveConnection;
using IxdeTec.Ship.Application.Dtos.ManualConnect;
using IxdeTec.Ship.Application.Domain.LiveConnection.Icm.Queries;
using IxdeTec.Ship.Application.Domain.ManualConnect.Queries;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace IxdeTec.Ship.API.Services.Icm;

/// <summary>
/// Keeps the ship's current picture of its ICM client's connection, as pushed by the client over
/// the bidirectional channel. Everything on the panel's live-connection card comes out of here.
/// </summary>
public class IcmStatusTracker : BackgroundService, IIcmStatusTracker
{
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly IShipApiCacheProvider _shipApiCacheProvider;
    private readonly ILogger<IcmStatusTracker> _logger;

    /// <summary>
    /// Wakes the outbox refresh. Mails waiting in the outbox become visible through the outbox
    /// queries, not through anything the client reports - without refreshing them the card says
    /// "0 waiting" until the client next connects.
    /// </summary>
    private readonly CoalescingTriggerLoop _refreshLoop;

    /// <summary>
    /// How often the outbox is re-read by the loop. Only while the card is open - see
    /// <see cref="Changed"/>.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);

    private readonly object _gate = new();
    /// <summary>
    /// Starts as never connected; MinValue here is only a placeholder that GetSnapshot overwrites
    /// with the current time.
    /// </summary>
    private IcmStatusDto _status = new(DateTime.MinValue, false, null, null, null, null);
    private long _connectionToken;

    public IcmStatusTracker(
        IServiceScopeFactory serviceScopeFactory,
        IShipApiCacheProvider shipApiCacheProvider,
        ILogger<IcmStatusTracker> logger)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _shipApiCacheProvider = shipApiCacheProvider;
        _logger = logger;
        _refreshLoop = new CoalescingTriggerLoop();
    }

    private Action? _changed;

    public event Action Changed
    {
        add
        {
            // The trigger runs outside the lock and fires on every subscribe, so several cards
            // opening at once coalesce into a single read.
            lock (_gate) _changed += value;
            // A subscriber is the card opening, so the outbox is read then - otherwise the card
            // would say "0 waiting" for as long as it takes the client to turn up.
            _refreshLoop.Trigger();
        }
        remove { lock (_gate) _changed -= value; }
    }

    public long ClientConnected()
    {
        long connectionToken;
        lock (_gate)
        {
            // Each connection gets a fresh, strictly increasing token, so a disconnect holding an
            // older one can be recognised as stale.
            connectionToken = ++_connectionToken;
            _status = _status with
            {
                ClientConnected = true,
                ClientConnectedAt = DateTime.UtcNow,
                ClientDisconnectedAt = null
            };
        }
        NotifyChanged();
        return connectionToken;
    }

    public void ClientDisconnected(long connectionToken)
    {
        lock (_gate)
        {
            // A disconnect from a connection that has already been superseded has to be ignored:
            // the panel reconnects by opening a new channel, so "disconnected" then "connected"
            // races arrive in either order. Without the token a late "disconnected" can knock
            // out the new connection - a push to the client then 412s with "Client is not
            // connected" for as long as it stays connected, until a call arrives from the other
            // direction.
            if (!_status.ClientConnected || connectionToken != _connectionToken) return;
            // Transfers are cleared on disconnect because no client remains to report their
            // progress.
            _status = _status with
            {
                ClientConnected = false,
                ClientConnectedAt = null,
                ClientDisconnectedAt = DateTime.UtcNow,
                Transfers = []
            };
        }
        NotifyChanged();
    }

    public void RecordClientMessage()
    {
        // No notification: a heartbeat carries nothing the panel shows, and notifying here
        // would push every connected browser every few seconds for no reason.
        lock (_gate)
            _status = _status with { LastClientMessageAt = DateTime.UtcNow };
    }

    public void ClientStatusChanged(IcmStatus status)
    {
        lock (_gate)
        {
            // Each report replaces the transfers list wholesale, so a transfer missing from it has
            // ended.
            _status = _status with
            {
                LastSuccessfulCheckAt = status.LastCheckAt?.ToDateTime(),
                LastSyncRequest = status.LastSync is { } sync ? ToDto(sync) : null,
                Transfers = status.Transfers.Select(ToDto).ToList()
            };
        }
        NotifyChanged();
    }

    public void OutboxChanged()
    {
        _refreshLoop.Trigger();
    }

    /// <summary>
    /// Reads the outbox rather than holding it, because mails are inserted and popped by the
    /// normal send/receive paths in ways that are not worth threading back into this service.
    /// Only while the live-connection card is open: with it closed there is nothing to update,
    /// and the refresh returns at once.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _refreshLoop.RunAsync(RefreshAsync, RefreshInterval, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task RefreshAsync(CancellationToken ct)
    {
        // Nothing to notify while no one is watching.
        if (Volatile.Read(ref _changed) is null) return;

        try
        {
            await using var scope = _serviceScopeFactory.CreateAsyncScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

            var instantMode = await mediator.Send(new GetInstantModeStatusQuery(), ct);
            // With instant mode off or unreadable the outbox is left as last read, not cleared.
            if (instantMode?.TurnedOn != true) return;

            var outbound = await mediator.Send(new GetIcmOutboundSummaryQuery(), ct);
            bool changed;
            lock (_gate)
            {
                // Compared by value, so a refresh that finds the same outbox notifies no one;
                // every unchanged 30-second tick stays silent.
                changed = outbound != _status.Outbound;
                _status = _status with { Outbound = outbound };
            }
            if (changed) NotifyChanged();
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning("[{ClassName}] Unable to refresh the outbox: {ExceptionMessage}",
                nameof(IcmStatusTracker), ex.Message);
        }
    }

    public IcmStatusDto GetSnapshot()
    {
        lock (_gate)
        {
            // ServerTime is stamped per read so the panel can judge the other timestamps against
            // the ship's clock.
            return _status with { ServerTime = DateTime.UtcNow };
        }
    }

    /// <summary>
    /// Queued is read from the outbox rather than pushed, because the panel can be open with the
    /// client connected and nothing happening - and saying so accurately is the point of it.
    /// </summary>
    public async Task<IcmActivitySummaryDto> GetActivitySummaryAsync(
        DateTime? lastSentAt, DateTime? lastReceivedAt)
    {
        var snapshot = GetSnapshot();
        var instantMode = await _shipApiCacheProvider.GetLiveConnectionAsync();

        // A missing outbox reading counts as zero waiting, and the oldest queued time is only read
        // when something waits.
        var waiting = snapshot.Outbound?.Waiting ?? 0;

        return new IcmActivitySummaryDto(
            waiting,
            waiting > 0 ? snapshot.Outbound!.OldestQueuedAt : null,
            lastSentAt,
            lastReceivedAt,
            snapshot.ClientConnected && instantMode?.Status == Application.Dtos.Connection.ConnectionStatus.ConnectionInProgress);
    }

    private void NotifyChanged()
    {
        // Invoked outside the lock so a handler that calls GetSnapshot cannot deadlock on _gate.
        Volatile.Read(ref _changed)?.Invoke();
    }

    private static IcmSyncRequestDto ToDto(IcmSync sync) => new(
        sync.RequestedAt.ToDateTime(),
        sync.RequestedBy,
        new IcmSyncResultDto(sync.State.ToString(), sync.CheckedAt?.ToDateTime(), sync.MailsReceived));

    private static IcmTransferDto ToDto(TransferProgress t)
    {
        // The running totals are not bounded by BytesTotal - the download's grows as each mail's
        // true size replaces its estimate - so done is clamped here rather than trusted. A bar
        // past 100% hides work that is still going.
        var total = (long)t.BytesTotal;
        // For example 1,200 done of 1,000 total is shown as 1,000; when total is 0 or unknown,
        // done passes through unclamped.
        var done = total > 0 ? Math.Min((long)t.BytesDone, total) : (long)t.BytesDone;

        return new IcmTransferDto(
            t.TransferId,
            t.Direction == TransferDirection.Upload ? "upload" : "download",
            t.Kind == TransferKind.Mail ? "mail" : "replication",
            done,
            total,
            t.HasBytesPerSecond ? (long)t.BytesPerSecond : null,
            t.HasSecondsLeft ? t.SecondsLeft : null,
            t.Stalled);
    }
}
