/*
 * Declares two mediator requests and answers the permission one with a single SQL query. The
 * handler takes the highest allow-type value recorded for the given function. It counts rows set
 * directly on the account and rows on any user group the account belongs to whose row status is
 * zero or null. When nothing matches, it returns zero.
 */
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Account.Queries
{
    public class GetAccountInfoQuery : IRequest<AccountInfoDto>
    {
        public Dtos.Login.UserDto User { get; set; }
    }

    public class CheckAccountPermissionQuery : IRequest<long>
    {
        public long AccountId { get; set; }
        public Permission Permission { get; set; }
    }

    public class CheckAccountPermissionQueryHandler : BaseHandler, IRequestHandler<CheckAccountPermissionQuery, long>
    {
        public CheckAccountPermissionQueryHandler(DbConnection dbConnection) : base(dbConnection)
        {
        }

        public async Task<long> Handle(CheckAccountPermissionQuery query, CancellationToken cancellationToken)
        {
            var sql = @"SELECT MAX(PEF.PEF_ALLOWTYPE)
                        FROM DV_PERMISSIONFUNCTION PEF
                        LEFT JOIN DV_FUNCTION FUN ON FUN.FUN_FUNCTIONID = PEF.FUN_FUNCTIONID
                        WHERE FUN.FUN_FUNCTIONID = :Permission
                        AND (USR_USERID = :AccountId 
	                         OR USG_USERGROUPID IN 
	                        (SELECT GRM.USG_USERGROUPID 
	                         FROM DV_USERGROUPMEMBER GRM 
	                         INNER JOIN DV_USERGROUP USG ON GRM.USG_USERGROUPID = USG.USG_USERGROUPID WHERE NVL(USG.USG_ROWSTATUS,0) = 0 AND GRM.USR_USERID = :AccountId
	                        )
                        )";

            // MAX over no matching rows still yields one row holding NULL, so this reads null and
            // the next line turns it into 0. Dapper binds the Permission enum as its underlying
            // integer.
            var permissionAllow = await _dbConnection.QueryFirstOrDefaultAsync<int?>(sql, new { AccountId = query.AccountId, Permission = query.Permission });
            return permissionAllow ?? 0;
        }
    }
}
