/*
 * Returns the current Carrier; destinationIp is optional and defaults to null.
 */
using IxdeTec.Transmission.Client.DomainEntities.ShipInternal;
namespace IxdeTec.Transmission.Client.Services.ShipInternal.CarrierService;

public interface ICarrierService
{
    Task<Carrier> GetCurrentCarrierAsync(string destinationIp=null);
}
