/*
 * Positional records for a sync request, its result, and accepted or rejected replies; the record
 * syntax gives each value equality and init-only properties.
 */
using System;

namespace IxdeTec.Ship.Application.Dtos.LiveConnection
{
    public record IcmSyncRequestDto(
        DateTime RequestedAt,
        string RequestedBy,
        IcmSyncResultDto Result);

    public record IcmSyncResultDto(
        string State,
        DateTime? CheckedAt,
        int ReceivedCount);

    public record IcmSyncAcceptedDto(
        DateTime RequestedAt,
        string RequestedBy);

    public record IcmSyncRejectedDto(string Reason);
}
