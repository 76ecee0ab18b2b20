using IxdeTec.Ship.Application.Dtos.LiveConnection;

namespace IxdeTec.Ship.API.Services.Icm;

/// <summary>
/// Tracks ICM sync status both for the local Ship SignalR clients and for the
/// remote Client connected over gRPC.
/// </summary>
public interface IIcmStatusTracker
{
    /// <summary>
    /// Raised whenever any of the tracked status values changes so that SignalR
    /// clients can be notified.
    /// </summary>
    event Action? Changed;

    #region Client tracking

    /// <summary>
    /// Register a newly connected client. Returns a token that is passed to
    /// <see cref="ClientDisconnected"/> once the client disconnects again.
    /// </summary>
    long ClientConnected();

    /// <summary>Records that a previously connected client disconnected.</summary>
    void ClientDisconnected(long connectionToken);

    /// <summary>
    /// Records that a message was received from the connected client. This also
    /// serves as an implicit heartbeat so that a connected client whose
    /// heartbeat message is lost is not immediately flagged as offline.
    /// </summary>
    void RecordClientMessage();

    /// <summary>
    /// Records the ICM status reported by the connected client (from its
    /// heartbeat messages).
    /// </summary>
    void ClientStatusChanged(IxdeTec.Client.LiveConnection.IcmStatus status);

    #endregion

    #region Ship (local) tracking

    /// <summary>Records that the local outbox has changed.</summary>
    void OutboxChanged();

    #endregion

    /// <summary>Snapshot of the current tracked state.</summary>
    IcmStatusDto GetSnapshot();

    /// <summary>
    /// Builds the shared local + client sync summary row for activity displays.
    /// </summary>
    /// <param name="lastSentAt"> The last reported client send time.</param>
    /// <param name="lastReceivedAt">The last reported client receive time.</param>
    /// <returns>The activity summary.</returns>
    Task<IcmActivitySummaryDto> GetActivitySummaryAsync(DateTime? lastSentAt, DateTime? lastReceivedAt);
}

/// <summary>Result of a synchronization attempt triggered from the Ship UI.</summary>
public enum IcmSyncOutcome
{
    /// <summary>The sync request has been accepted and is running.</summary>
    Accepted,
    /// <summary>Sync is disabled in the configuration.</summary>
    IcmOff,
    /// <summary>No client is currently connected.</summary>
    ClientNotConnected,
    /// <summary>Ship is not online.</summary>
    Offline,
}
