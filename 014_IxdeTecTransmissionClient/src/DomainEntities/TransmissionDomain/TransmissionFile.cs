/*
 * Base record whose storage id and destiny are shared by mail, replication and unconfirmed files.
 */
namespace IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

public record TransmissionFile
{
    public ulong FileStorageId { get; init; }
    public FileDestiny FileDestiny { get; init; }
}
