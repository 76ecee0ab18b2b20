/*
 * Returns the single string produced by the database function GET_SYNCFILE, selected from DUAL.
 * QuerySingleAsync throws unless exactly one row comes back.
 */
using System.Data.Common;
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Replication.Queries;

public class GetAvailableReplicationDataQuery : IRequest<string>;

public class GetAvailableReplicationDataHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<GetAvailableReplicationDataQuery, string>
{
    public async Task<string> Handle(GetAvailableReplicationDataQuery request, CancellationToken cancellationToken)
    {
        const string query = "SELECT GET_SYNCFILE() FROM DUAL";
        return await _dbConnection.QuerySingleAsync<string>(query);
    }
}
