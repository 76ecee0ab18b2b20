/*
 * Declares an int-backed enum with no named values; any value comes from a cast.
 */
namespace IxdeTec.Ship.Application.Dtos.Carrier;

public enum CarrierServiceType
{
}
