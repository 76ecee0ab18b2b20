/*
 * Immutable ship record; ShipIdentifier joins id and serial, e.g. "7:AB".
 */
namespace IxdeTec.Transmission.Client.DomainEntities.ShipInternal;

public record ShipInfo(long ShipId, string Serial, string DataDir)
{
    public string ShipIdentifier => $"{ShipId}:{Serial}";
}
