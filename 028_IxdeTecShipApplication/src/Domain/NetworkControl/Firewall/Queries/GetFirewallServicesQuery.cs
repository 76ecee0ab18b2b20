/*
 * Reads every row of DV_SERVICE as a FirewallServiceDto through a MediatR query that takes no
 * parameters. The handler maps the id, name, protocol and ports columns onto the DTO by alias and
 * returns Dapper's task directly, without awaiting it.
 */
using IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Firewall.Queries;

public class GetFirewallServicesQuery : IRequest<IEnumerable<FirewallServiceDto>>
{
    public GetFirewallServicesQuery() { }
}

public class GetFirewallServicesHandler : BaseHandler, IRequestHandler<GetFirewallServicesQuery, IEnumerable<FirewallServiceDto>>
{
    public GetFirewallServicesHandler(DbConnection dbConnection) : base(dbConnection) { }

    public Task<IEnumerable<FirewallServiceDto>> Handle(GetFirewallServicesQuery query, CancellationToken cancellationToken)
    {
        // There is no WHERE or ORDER BY clause, so every service row comes back in whatever order
        // the database returns it.
        var sql = @"SELECT ser.SER_SERVICEID AS Id,
                                ser.SER_NAME AS Name,
                                ser.SER_PROTOCOL AS Protocol,
                                ser.SER_PORTS AS Ports
                        FROM DV_SERVICE ser";

        return _dbConnection.QueryAsync<FirewallServiceDto>(sql);
    }
}
