/*
 * Checks whether a row with a given numeric key exists in a table chosen at run time by counting
 * the matching rows.
 */
namespace IxdeTec.Ship.Application.Domain.Shared.Queries;

using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

public class IdExistsInTableQuery: IRequest<bool>
{
    public TablePrimaryKeyPairing TableInfo { get; set; }
    public long ColumnValue { get; set; }
}

public class IdExistsInTableHandler(DbConnection dbConnection) : BaseHandler(dbConnection),
    IRequestHandler<IdExistsInTableQuery, bool>
{
    public Task<bool> Handle(IdExistsInTableQuery param, CancellationToken cancellationToken)
    {
        string sqlCommand = $@"SELECT COUNT(*) FROM {param.TableInfo.TableName} WHERE {param.TableInfo.ColumnName} = :ColumnValue";

        // Dapper binds :ColumnValue from the query object's ColumnValue property, and a count of 0
        // comes back as false while any higher count comes back as true.
        return _dbConnection.QueryFirstOrDefaultAsync<bool>(sqlCommand, param);
    }
}
