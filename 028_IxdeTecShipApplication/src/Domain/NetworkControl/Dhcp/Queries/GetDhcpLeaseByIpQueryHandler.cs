/*
 * Looks up DHCP leases by IP address with one Dapper query on the connection held by the base
 * class.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

using IxdeTec.Ship.Application.Dtos.NetworkControl;
using IxdeTec.Ship.Application.Infrastructure;

using Dapper;

using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Queries;

public class GetDhcpLeaseByIpQueryHandler : BaseHandler, IRequestHandler<GetDhcpLeaseByIpQuery, IEnumerable<DhcpLeaseDto>> {
    public GetDhcpLeaseByIpQueryHandler(DbConnection dbConnection) : base(dbConnection) {
    }

    public Task<IEnumerable<DhcpLeaseDto>> Handle(GetDhcpLeaseByIpQuery param, CancellationToken cancellationToken) {
        // Dapper binds the request record's IpAddresses sequence by name and expands it into one
        // parameter per address for the IN list; the column aliases match DhcpLeaseDto property
        // names.
        string query = """
SELECT
    DHL_DHCPLEAESEID Id,
    DHL_HOSTNAME Hostname,
    DHL_STATIC IsStatic,
    DHL_MACADDR Mac,
    DHL_IPADDRESS Ip,
    DHL_DESCRIPTION Description
FROM DV_DHCPLEASE
WHERE DHL_IPADDRESS IN :IpAddresses
""";
        return _dbConnection.QueryAsync<DhcpLeaseDto>(query, param);
    }
}
