/*
 * Bundles a router's internal and external route lists into one object.
 */
namespace IxdeTec.Ship.Application.Dtos.NetworkControl;

public class RouterDto
{
    public IEnumerable<InternalRouteDto> InternalRoutes { get; set; }
    public IEnumerable<ExternalRouteDto> ExternalRoutes { get; set; }
}
