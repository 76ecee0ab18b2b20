/*
 * Lists every DHCP range with its address, active flag and lease count, ordered by range id.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Queries;

public class GetDhcpServersQuery : IRequest<IEnumerable<DhcpServerDto>>
{
}

public class GetDhcpServersHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<GetDhcpServersQuery, IEnumerable<DhcpServerDto>>
{
    public Task<IEnumerable<DhcpServerDto>> Handle(GetDhcpServersQuery query, CancellationToken cancellationToken)
    {
        // The correlated subquery gives each range its lease count, 0 when it has none, without a
        // join or GROUP BY.
        const string sql = @"SELECT dhr.DHR_DHCPRANGEID Id,
                                    dhr.DHR_IPADDRESS Ip,
                                    dhr.DHR_ACTIVE Active,
                                    (SELECT COUNT(*) FROM DV_DHCPLEASE dhl WHERE dhl.DHR_DHCPRANGEID = dhr.DHR_DHCPRANGEID) Leases
                             FROM DV_DHCPRANGE dhr
                             ORDER BY dhr.DHR_DHCPRANGEID";

        // The task is returned directly; Dapper maps Active and Leases by their aliases.
        return _dbConnection.QueryAsync<DhcpServerDto>(sql);
    }
}
