namespace IxdeTec.Transmission.Client.DomainEntities.Migration;

/// <summary>
/// Part of migration information. Return from edge historically.
/// </summary>
public record CsShipCredentials(long ShipId, string SerialNumber, string Password)
{

}
