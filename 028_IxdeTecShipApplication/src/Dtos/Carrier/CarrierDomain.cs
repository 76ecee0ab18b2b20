/*
 * Adds a secure hostname and a secure port to the full carrier record.
 */
namespace IxdeTec.Ship.Application.Dtos.Carrier;

public record CarrierDomain : CarrierDto
{
    public string? SecureHostname { get; set; }
    public int SecurePort { get; set; }
}
