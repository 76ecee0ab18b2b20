/*
 * Positional record for one transfer's progress; the rate and remaining seconds are nullable and
 * may be absent.
 */
namespace IxdeTec.Ship.Application.Dtos.LiveConnection
{
    public record IcmTransferDto(
        string Id,
        string Direction,
        string Kind,
        long BytesDone,
        long BytesTotal,
        long? BytesPerSecond,
        int? SecondsLeft,
        bool Stalled);
}
