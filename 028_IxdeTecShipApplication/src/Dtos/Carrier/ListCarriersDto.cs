/*
 * Slim carrier entry holding only an id, a name and a priority.
 */
namespace IxdeTec.Ship.Application.Dtos.Carrier;

public class ListCarriersDto
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public long Priority { get; set; }
}
