/*
 * Contract for retrieving a ShipInfo record asynchronously.
 */
using IxdeTec.Transmission.Client.DomainEntities.ShipInternal;

namespace IxdeTec.Transmission.Client.Services.ShipInternal.ShipService;

public interface IShipService
{
    Task<ShipInfo> GetShipInfoAsync();
}
