/*
 * Adds the stored id and priority to the internal route creation fields.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl;

public class InternalRouteDto : CreateInternalRouteDto
{
    public long Id { get; set; }
    public int Priority { get; set; }
}
