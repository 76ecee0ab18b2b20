/*
 * Lists every lease of every range, mapped to DhcpLeaseDto and ordered by the IP address column.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Queries;

public class GetDhcpLeasesShipQuery : IRequest<IEnumerable<DhcpLeaseDto>>
{
}

public class GetDhcpLeasesShipHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<GetDhcpLeasesShipQuery, IEnumerable<DhcpLeaseDto>>
{
    public Task<IEnumerable<DhcpLeaseDto>> Handle(GetDhcpLeasesShipQuery query, CancellationToken cancellationToken)
    {
        // The aliases match the DhcpLeaseDto property names, which is how Dapper maps the columns;
        // GetDhcpServerSettingHandler selects the same list.
        const string sql = @"SELECT DHL_DHCPLEAESEID Id,
                                 DHL_HOSTNAME Hostname,
                                 DHL_STATIC IsStatic,
                                 DHL_MACADDR Mac,
                                 DHL_IPADDRESS Ip,
                                 DHL_DESCRIPTION Description
                             FROM DV_DHCPLEASE
                             ORDER BY DHL_IPADDRESS";

        // The handler returns Dapper's task directly, so the method needs no async.
        return _dbConnection.QueryAsync<DhcpLeaseDto>(sql);
    }
}
