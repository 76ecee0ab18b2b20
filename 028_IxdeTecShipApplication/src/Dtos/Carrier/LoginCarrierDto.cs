/*
 * Reports whether a carrier was found, together with a carrier id.
 */
namespace IxdeTec.Ship.Application.Dtos.Carrier;

public record LoginCarrierDto
{
    public bool IsFound { get; set; }
    public long CarrierId { get; set; }
}
