/*
 * Holds a status snapshot as an immutable record. System.Text.Json writes its positional values
 * and Transfers, but leaves out the two init-only timestamps marked JsonIgnore.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IxdeTec.Ship.Application.Dtos.LiveConnection
{
    public record IcmStatusDto(
        DateTime ServerTime,
        bool ClientConnected,
        DateTime? ClientDisconnectedAt,
        DateTime? LastSuccessfulCheckAt,
        IcmOutboundDto Outbound,
        IcmSyncRequestDto LastSyncRequest)
    {
        [JsonIgnore]
        public DateTime? ClientConnectedAt { get; init; }

        [JsonIgnore]
        public DateTime? LastClientMessageAt { get; init; }

        /// <summary>
        /// Starts as an empty array, so it is not null when an initializer leaves it unset.
        /// </summary>
        public IReadOnlyList<IcmTransferDto> Transfers { get; init; } = Array.Empty<IcmTransferDto>();
    }
}
