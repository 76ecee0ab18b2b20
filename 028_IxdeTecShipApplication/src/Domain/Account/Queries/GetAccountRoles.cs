/*
 * Lists the account itself plus every active user holding a non-deleted role tied to the account's
 * active rank. The role branch applies only while a hire for the account covers today's UTC date.
 * The second UNION branch always adds the account's own row for an id found in DV_USER. UNION and
 * DISTINCT remove duplicates, such as the account appearing in both branches.
 */
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Account.Queries
{
    public record GetAccountRoles(long Id) : IRequest<IEnumerable<AccountRoleDomain>>; 

    public class GetAccountRolesHandler: BaseHandler, IRequestHandler<GetAccountRoles, IEnumerable<AccountRoleDomain>>
    {
        public GetAccountRolesHandler(DbConnection dbConnection) : base(dbConnection)
        {
        }

        public async Task<IEnumerable<AccountRoleDomain>> Handle(GetAccountRoles request, CancellationToken cancellationToken)
        {
            // The LEFT JOIN on DV_USERROLE acts as an inner join, because the next JOIN needs
            // rol.USR_USERID. Example: account 7, hired today, with role rows for users 7 and 9,
            // gives rows 7, 9 and 7, which reduce to 7 and 9.
            var sql = @$" SELECT DISTINCT
     AccountId,
     Name,
     Email
 FROM (
     SELECT 
         du.USR_USERID AccountId,
         du.USR_NAME Name,
         du.USR_EMAIL Email
     FROM DV_USER usr
     -- filter out account roles if user is not active hire 
 JOIN DV_HIRE dh ON dh.USR_USERID = usr.USR_USERID
     AND to_date(TO_CHAR(:UtcNow, 'DDMMYYYY'), 'DDMMYYYY') >= hir_from
     AND to_date(TO_CHAR(:UtcNow, 'DDMMYYYY'), 'DDMMYYYY') <= hir_to
     JOIN DV_RANK ran ON ran.RAN_RANKID = usr.RAN_RANKID AND NVL(ran.RAN_ROWSTATUS, 0) = 0 
     LEFT JOIN DV_USERROLE rol ON rol.RAN_RANKID = ran.RAN_RANKID AND rol.URO_DELETED_AT IS NULL
     JOIN DV_USER du ON du.USR_USERID = rol.USR_USERID AND nvl(du.USR_ROWSTATUS, 0) = 0 
     WHERE usr.USR_USERID = :Id
     UNION
     SELECT 
         usr.USR_USERID AccountId,
         usr.USR_NAME Name,
         usr.USR_EMAIL Email
     FROM DV_USER usr
     WHERE usr.USR_USERID = :Id
 )";

            return await _dbConnection.QueryAsync<AccountRoleDomain>(sql, new { Id = request.Id, UtcNow = DateTime.UtcNow });
        }
    }
}
