/*
 * Two int settings; their explicit 0 initialisers equal the int default anyway.
 */
namespace IxdeTec.Ship.Application.Dtos.Connection;
public class VesselSchedulingDomain
{
    public int ConnectInterval { get; set; } = 0;

    public int SchedulingMethod { get; set; } = 0;
}
