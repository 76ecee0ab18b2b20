/*
 * Reads the network-control setup in two queries and merges them into one SetupDto. Handle first
 * loads the core config row from DV_DUACORECONFIG, then attaches the bandwidth priorities of each
 * active carrier, taken from the equipment-to-carrier join. Both queries run on the connection
 * held by BaseHandler, and each column alias matches a DTO property name so Dapper can map it.
 */
using IxdeTec.Ship.Application.Domain.NetworkControl.Setup.Queries;
using IxdeTec.Ship.Application.Dtos.NetworkControl.Setup;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Setup.Queries
{
    public class GetSetupQuery : IRequest<SetupDto>
    {
    }

    public class GetSetupHandler : BaseHandler, IRequestHandler<GetSetupQuery, SetupDto>
    {
        public GetSetupHandler(DbConnection dbConnection)
            : base(dbConnection)
        {
        }

        public async Task<SetupDto> Handle(GetSetupQuery query, CancellationToken cancellationToken)
        {
            // Runs before the bandwidth query because its result is the object the priority list
            // is attached to.
            var setup = await GetSetup(cancellationToken);
            setup.BandwidthPriorities = await GetBandwidthPriorities(cancellationToken);

            return setup;
        }

        private Task<SetupDto> GetSetup(CancellationToken cancellationToken)
        {
            var sql = $@"SELECT
                            dua.dua_redirhttpip RedirectAddress,
                            dua.dua_redirhttpportno RedirectPort,
                            dua.dua_dualogpcname GarratoPcName,
                            dua.dua_relaydns DnsRelayEnabled,
                            dua.dua_cachedns DnsCachingEnabled
                        FROM
                             DV_DUACORECONFIG dua";

            // QueryFirstOrDefaultAsync keeps only the first returned row, so if the table held
            // several rows, one of them would be used in no set order.
            return _dbConnection.QueryFirstOrDefaultAsync<SetupDto>(sql);
        }

        private Task<IEnumerable<BandwidthPriorityDto>> GetBandwidthPriorities(CancellationToken cancellationToken)
        {
            // NVL turns a null row status into 0, so rows with no status count as active; a
            // carrier is left out once either the equipment status or the carrier status is 2 or
            // higher.
            var sql = $@"SELECT
                            cvc.cvc_carriervesselid CarrierId,
                            cvc.cvc_description CarrierName,
                            cvc.CVC_WEB4SEALOWPRIBW LowPriorityKbps,
                            cvc.CVC_WEB4SEAMEDIUMPRIBW NormalPriorityKbps,
                            cvc.CVC_WEB4SEAHIGHPRIBW HighPriorityKbps
                        FROM DV_VESSELEQUIPMENT veq
                        JOIN DV_CARRIERVESSELCONF cvc
                            ON veq.veq_vesselequipmentid = cvc.veq_vesselequipmentid
                            AND nvl(cvc.cvc_rowstatus,0) < 2
                        WHERE
                            nvl(veq.veq_rowstatus,0) < 2";

            return _dbConnection.QueryAsync<BandwidthPriorityDto>(sql);
        }
    }
}
