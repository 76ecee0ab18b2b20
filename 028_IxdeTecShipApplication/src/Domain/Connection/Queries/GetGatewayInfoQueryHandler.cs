/*
 * Lists every row of DV_DUALOGHOST as gateway DTOs. Dapper matches the column aliases to the DTO
 * properties by name.
 */
using IxdeTec.Ship.Application.Dtos.Connection;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

public class GetGatewayInfoQueryHandler : BaseHandler,
    IRequestHandler<GetGatewayInfoQuery, IEnumerable<GatewayInfoDto>>
{
    public GetGatewayInfoQueryHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public Task<IEnumerable<GatewayInfoDto>> Handle(GetGatewayInfoQuery query, CancellationToken cancellationToken)
    {
        var sql = @"SELECT dd.DUH_DUALOGHOSTID Id,
	                           dd.DUH_SECURE TlsEnabled,
	                           dd.DUH_IP Hostname,
	                           dd.DUH_PORT Port
                        FROM DV_DUALOGHOST dd";

        // There is no filter or ORDER BY, so rows come back in database order, and an empty table
        // gives an empty sequence.
        return _dbConnection.QueryAsync<GatewayInfoDto>(sql);
    }
}
