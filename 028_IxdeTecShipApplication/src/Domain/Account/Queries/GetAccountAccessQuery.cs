/*
 * Builds a user's effective permissions for each function. It merges rows granted straight to the
 * user with rows granted through the user groups the user belongs to, then maps them to AccessDto.
 */
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Account.Queries;

public class GetAccountAccessQuery : IRequest<IEnumerable<AccessDto>>
{
    public long AccountId { get; set; }
}

public class GetAccountAccessHandler : BaseHandler, IRequestHandler<GetAccountAccessQuery, IEnumerable<AccessDto>>
{
    public GetAccountAccessHandler(DbConnection dbConnection)
        : base(dbConnection)
    {}

    public Task<IEnumerable<AccessDto>> Handle(GetAccountAccessQuery query, CancellationToken cancellationToken)
    {
        // Only groups whose USG_ROWSTATUS is 0 or null (NVL turns null into 0) count. Rows are
        // grouped per function, and MAX keeps the highest allow type. A direct grant of 1 plus a
        // group grant of 2 gives Access 2. The aliases match the AccessDto property names.
        var sql = @"SELECT df.FUN_FUNCTIONID Permission,
                               df.FUN_FUNCTIONNAME ""Function"",
                               MAX(dp.PEF_ALLOWTYPE) ""Access""
                        FROM DV_PERMISSIONFUNCTION dp
                        LEFT JOIN DV_FUNCTION df ON df.FUN_FUNCTIONID = dp.FUN_FUNCTIONID
                        WHERE (USR_USERID = :AccountId
                               OR USG_USERGROUPID IN
                               (SELECT dugm.USG_USERGROUPID
                                FROM DV_USERGROUPMEMBER dugm
                                INNER JOIN DV_USERGROUP dug ON dugm.USG_USERGROUPID = dug.USG_USERGROUPID
                                WHERE NVL(dug.USG_ROWSTATUS, 0) = 0
                                      AND dugm.USR_USERID = :AccountId))
                        GROUP BY df.FUN_FUNCTIONID, df.FUN_FUNCTIONNAME";

        // The single AccountId value fills both :AccountId placeholders, and the task is returned
        // without awaiting it.
        return _dbConnection.QueryAsync<AccessDto>(sql, new { AccountId = query.AccountId });
    }
}
