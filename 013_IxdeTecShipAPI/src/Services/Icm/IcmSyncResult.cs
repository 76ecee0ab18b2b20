/*
 * Pairs a sync request's outcome with the time it was requested.
 */
namespace IxdeTec.Ship.API.Services.Icm;

/// <summary>
/// When RequestedAt is left out, it defaults to DateTime.MinValue.
/// </summary>
public record IcmSyncResult(IcmSyncOutcome Outcome, DateTime RequestedAt = default);
