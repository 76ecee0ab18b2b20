/*
 * Contract for asynchronously listing host endpoints, each with an address, port and TLS flag.
 */
using IxdeTec.Transmission.Client.DomainEntities.ShipInternal;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxdeTec.Transmission.Client.Services.ShipInternal.GarratoHostService;

public interface IGarratoHostService
{
    #region Methods

    Task<IEnumerable<GarratoHost>> ListGarratoHostsAsync();

    #endregion
}
