/*
 * Adds a file type, recipient ids and an offset-aware creation time, all settable after
 * construction, unlike the base fields.
 */
using IxdeTec.Transmission.Client.Db;
using System;
using System.Collections.Generic;

namespace IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

public record UnconfirmedFile : TransmissionFile
{
    public FileType Type { get; set; }
    public IEnumerable<ulong> RecipientIds { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
