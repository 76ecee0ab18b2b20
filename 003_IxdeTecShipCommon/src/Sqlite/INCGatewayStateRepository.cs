/*
 * Declares asynchronous storage operations for gateway state records, read and cleared by gateway
 * IP address.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Common.Sqlite
{
    public interface INCGatewayStateRepository
    {
        Task<IEnumerable<GatewayState>> GetAll();
        Task<GatewayState> GetByIp(string gatewayIp);
        Task Create(GatewayState gatewayState);
        Task Update(GatewayState gatewayState);
        Task ClearOverride(string gatewayIp);
        /// <summary>
        /// Unlike the other keyed methods, deletion is keyed by MAC address rather than IP.
        /// </summary>
        Task Delete(string gatewayMacAddress);
    }
}
