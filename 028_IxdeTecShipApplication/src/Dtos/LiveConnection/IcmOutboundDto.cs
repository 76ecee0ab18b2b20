/*
 * Immutable record of two int counts and an optional time, settable only during initialization.
 */
using System;

namespace IxdeTec.Ship.Application.Dtos.LiveConnection
{
    public record IcmOutboundDto
    {
        public int Waiting { get; init; }
        public DateTime? OldestQueuedAt { get; init; }
        public int NeedsApproval { get; init; }
    }
}
