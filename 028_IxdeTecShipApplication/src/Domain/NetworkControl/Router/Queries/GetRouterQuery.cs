/*
 * Builds the router view by loading internal and external routes and packing both lists into one
 * RouterDto. Internal routes are rows with a status below 2 ranked below 999, and external routes
 * are such rows ranked above 999. A row at exactly 999 appears in neither list. Both lists come
 * back ordered by rank, which is exposed as Priority.
 */
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Router.Queries;

public class GetRouterQuery : IRequest<RouterDto>;

public class GetRouterHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<GetRouterQuery, RouterDto>
{
    public async Task<RouterDto> Handle(GetRouterQuery query, CancellationToken cancellationToken)
    {
        // The two queries run one after the other on the shared connection, never at the same
        // time.
        var internalRoutes = await GetInternalRoutes(cancellationToken);
        var externalRoutes = await GetExternalRoutes(cancellationToken);

        return new RouterDto
        {
            InternalRoutes = internalRoutes,
            ExternalRoutes = externalRoutes,
        };
    }

    /// <summary>
    /// The cancellation token is accepted but not passed to the query.
    /// </summary>
    private Task<IEnumerable<InternalRouteDto>> GetInternalRoutes(CancellationToken _)
    {
        // Returns only tunnels linked through DV_DUACORECONFIG to a DV_VESSEL row, and leaves out
        // rows with status 2 or higher. A null block flag reads as 0.
        var queryToExecute = @"SELECT
                            dct.DCT_DUACORETUNNELID Id,
                            dct.DCT_TUNNELRANK Priority,
                            dct.dct_adapterip AdapterIp,
                            dct.dct_sourcenetmask Source,
                            dct.dct_destnetmask Destination,
                            dct.dct_nat Nat,
                            nvl(dct.dct_block,0) Block,
                            dct.DCT_DESCRIPTION Description
                        FROM
                            dv_vessel ves
                        JOIN
                            dv_duacoreconfig dua ON ves.ves_vesselid = dua.ves_vesselid
                        JOIN
                            dv_duacoretunnel dct ON dua.DUA_DUACOREID = dct.dua_duacoreid
                            AND nvl(dct.dct_rowstatus,0) < 2
                            AND dct.dct_tunnelrank < 999
                        ORDER BY
                            dct.dct_tunnelrank";

        return _dbConnection.QueryAsync<InternalRouteDto>(queryToExecute);
    }

    private Task<IEnumerable<ExternalRouteDto>> GetExternalRoutes(CancellationToken _)
    {
        // The inner join on DV_CARRIERVESSELCONF drops routes whose carrier is missing or has
        // status 2 or higher. The outer join on DV_DNSFILTER keeps routes without a filter,
        // leaving DnsFilter and DnsFilterId null.
        var queryToExecute = @"SELECT
                            dct.DCT_DUACORETUNNELID Id,
                            dct.DCT_TUNNELRANK Priority,
                            cvc.cvc_description CarrierName,
                            cvc.CVC_CARRIERVESSELID CarrierVesselId,
                            dct.dct_adapterip AdapterIp,
                            dct.dct_sourcenetmask Source,
                            dct.dct_destnetmask Destination,
                            dct.dct_dnsserver DnsServer,
                            dns.DNS_DESCRIPTION DnsFilter,
                            dns.DNS_DNSFILTERID DnsFilterId,
                            dct.dct_nat Nat,
                            dct.dct_mtu Mtu,
                            dct.DCT_FAILOVERTIMEOUT Timeout
                        FROM dv_vessel ves
                            JOIN dv_duacoreconfig dua ON ves.ves_vesselid = dua.ves_vesselid
                            JOIN dv_duacoretunnel dct ON dua.DUA_DUACOREID = dct.dua_duacoreid
                                AND nvl(dct.dct_rowstatus,0) < 2
                                AND dct.dct_tunnelrank > 999
                            JOIN dv_carriervesselconf cvc ON dct.cvc_carriervesselid = cvc.cvc_carriervesselid
                                AND nvl(cvc.cvc_rowstatus,0) < 2
                            LEFT OUTER JOIN dv_dnsfilter dns ON dct.DNS_DNSFILTERID = dns.DNS_DNSFILTERID
                        ORDER BY
                            dct.dct_tunnelrank";

        return _dbConnection.QueryAsync<ExternalRouteDto>(queryToExecute);
    }
}
