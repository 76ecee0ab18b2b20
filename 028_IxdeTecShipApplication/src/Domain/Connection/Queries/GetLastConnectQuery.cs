/*
 * Parameterless request and handler that return the DV_CONNECTION row with the highest connection
 * id.
 */
using IxdeTec.Ship.Application.Dtos.Connection;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

public class GetLastConnectQuery : IRequest<ConnectionDto>
{
}

public class GetLastConnectQueryHandler : BaseHandler,
    IRequestHandler<GetLastConnectQuery, ConnectionDto>
{
    public GetLastConnectQueryHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public Task<ConnectionDto> Handle(GetLastConnectQuery query, CancellationToken cancellationToken)
    {
        // The subquery finds the largest id, and the join fetches that one row. On an empty table
        // MAX yields NULL, the join matches nothing, and the handler returns null.
        var sql = @"select con.con_connectionid Id, con_status Status, con.con_starttime StartTime, con.con_endtime EndTime
                        from (select max(con_connectionid) lastconnectionid
                               from dv_connection) c
                        join dv_connection con on c.lastconnectionid = con.con_connectionid";
        return _dbConnection.QueryFirstOrDefaultAsync<ConnectionDto>(sql);
    }
}
