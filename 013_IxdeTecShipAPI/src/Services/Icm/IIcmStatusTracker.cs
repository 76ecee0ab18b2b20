using IxdeTec.Client.LiveConnection;
using IxdeTec.Ship.Application.Dtos.LiveConnection;

namespace IxdeTec.Ship.API.Services.Icm;

/// <summary>
/// The ship's current picture of its ICM client's connection. Lets the API layer record what
/// the client reports without knowing how it is held.
/// </summary>
public interface IIcmStatusTracker
{
    /// <summary>
    /// Returns the token that identifies this connection, for passing back to
    /// <see cref="ClientDisconnected"/>.
    /// </summary>
    long ClientConnected();

    /// <summary>
    /// A stale token makes this a no-op - see the implementation for the race it guards.
    /// </summary>
    void ClientDisconnected(long connectionToken);

    /// <summary>
    /// Called on any message from the client, including its heartbeat.
    /// </summary>
    void RecordClientMessage();

    /// <summary>
    /// Records the status the client reported.
    /// </summary>
    void ClientStatusChanged(IcmStatus status);

    /// <summary>
    /// Raised when the state has changed, so the API can push it to browsers without polling
    /// for it.
    /// </summary>
    event Action Changed;

    /// <summary>
    /// Called when the ship's own outbox may have changed, so the outbox is re-read before the
    /// next tick.
    /// </summary>
    void OutboxChanged();

    /// <param name="lastSentAt">The latest send the panel has already seen.</param>
    /// <param name="lastReceivedAt">The latest receive the panel has already seen.</param>
    Task<IcmActivitySummaryDto> GetActivitySummaryAsync(DateTime? lastSentAt, DateTime? lastReceivedAt);

    /// <summary>
    /// Returns a copy, so callers may hold it without seeing later changes.
    /// </summary>
    IcmStatusDto GetSnapshot();
}
