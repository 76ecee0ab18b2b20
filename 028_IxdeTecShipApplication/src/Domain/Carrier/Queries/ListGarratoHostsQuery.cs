/*
 * Returns every DV_DUALOGHOST row as a HostDto; the handler runs one Dapper query on the injected
 * connection.
 */
using IxdeTec.Ship.Application.Dtos.Carrier;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Carrier.Queries;

/// <summary>The Garrato hosts (DV_DUALOGHOST).</summary>
public class ListGarratoHostsQuery : IRequest<IEnumerable<HostDto>>
{
}

public class ListGarratoHostsQueryHandler : BaseHandler, IRequestHandler<ListGarratoHostsQuery, IEnumerable<HostDto>>
{
    public ListGarratoHostsQueryHandler(DbConnection dbConnection) : base(dbConnection)
    { }

    public Task<IEnumerable<HostDto>> Handle(ListGarratoHostsQuery query, CancellationToken cancellationToken)
    {
        // A missing port reads as 0 and a missing secure flag as 0, so a host with no stored flag
        // comes back as not TLS; the aliases must match HostDto members for Dapper to map them.
        var sql = @"SELECT DUH_DUALOGHOSTID Id,
                           DUH_IP Ip,
                           NVL(DUH_PORT, 0) Port,
                           NVL(DUH_SECURE, 0) TLS
                    FROM DV_DUALOGHOST
                    ORDER BY DUH_DUALOGHOSTID";
        return _dbConnection.QueryAsync<HostDto>(sql);
    }
}
