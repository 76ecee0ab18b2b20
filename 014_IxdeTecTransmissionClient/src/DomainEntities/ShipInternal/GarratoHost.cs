/*
 * A host endpoint with an id, optional IP, port and TLS flag.
 */
namespace IxdeTec.Transmission.Client.DomainEntities.ShipInternal;

public record GarratoHost
{
    public long Id { get; set; }
    public string? Ip { get; set; }
    public int Port { get; set; }
    public bool Tls { get; set; }
}
