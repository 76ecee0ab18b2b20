/*
 * Identifies a ship by id with an optional name and IMO number.
 */
namespace IxdeTec.Ship.Application.Dtos.Ship;

public class ShipBasicInfoDto
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? ImoNumber { get; set; }
}
