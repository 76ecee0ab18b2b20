/*
 * Adds a settable creation time to the base transmission file fields.
 */
using System;

namespace IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

public record ReplicationFile: TransmissionFile
{
    public DateTime CreatedAt { get; set; }
}
