/*
 * Mutable record pairing a carrier Id with an integer priority.
 */
namespace IxdeTec.Transmission.Client.DomainEntities.ShipInternal;

public record Carrier
{
    public ulong Id { get; set; }
    
    public int CarrierPriority { get; set; }
}
