/*
 * Base record for carriers, holding the id, description, equipment, carrier name and carrier id,
 * and an integer status.
 */
namespace IxdeTec.Ship.Application.Dtos.Carrier;

public record BaseCarrierDto
{
    public long Id { get; set; }
    public string? Description { get; set; }
    public string? Equipment { get; set; }
    public string? Carrier { get; set; }
    public long CarrierId { get; set; }
    public int Status { get; set; }
}
