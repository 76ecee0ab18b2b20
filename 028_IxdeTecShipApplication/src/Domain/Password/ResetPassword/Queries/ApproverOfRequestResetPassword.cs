/*
 * Returns the names of active users who hold allow type 2 on function 51, granted either directly
 * or through a user group whose row status is 0 or null. A user qualifies by belonging to this
 * handler's vessel, or by being a non-vessel user whose hire period covers today's UTC date.
 */
using System.Data.Common;
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Password.ResetPassword.Queries;

public class ApproversOfRequestResetPasswordQuery : IRequest<IEnumerable<string>>;

public class ApproversOfRequestPasswordHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<ApproversOfRequestResetPasswordQuery, IEnumerable<string>>
{
    public async Task<IEnumerable<string>> Handle(ApproversOfRequestResetPasswordQuery query, CancellationToken cancellationToken)
    {
        // The permission join already requires allow type 2, so MAX is 2 when any grant matched
        // and null otherwise, and the outer filter drops the null rows. Grouping by name and hire
        // dates returns one row per hire, so a name can repeat. TRUNC compares dates by day, so a
        // hire ending today still counts.
        const string sql = $$"""
                        SELECT Name
                        FROM (
                            SELECT du.USR_NAME Name, dh.HIR_FROM HireFrom, dh.HIR_TO HireTo, MAX(dp.PEF_ALLOWTYPE) Permission
                            FROM DV_USER du
                            LEFT JOIN DV_HIRE dh ON dh.USR_USERID = du.USR_USERID
                            LEFT JOIN DV_PERMISSIONFUNCTION dp
                                ON (dp.USR_USERID = du.USR_USERID
                                OR (USG_USERGROUPID IN
                                    (SELECT dugm.USG_USERGROUPID
                                     FROM DV_USERGROUPMEMBER dugm
                                     INNER JOIN DV_USERGROUP dug ON dugm.USG_USERGROUPID = dug.USG_USERGROUPID
                                     WHERE NVL(dug.USG_ROWSTATUS, 0) = 0 AND dugm.USR_USERID = du.usr_userid)))
                                AND dp.PEF_ALLOWTYPE = 2
                                AND dp.FUN_FUNCTIONID = 51
                            WHERE (du.VES_VESSELID = :vesselId
                                   OR ((du.USR_VESSELUSER is null
                                        OR du.USR_VESSELUSER = 0)
                                        AND trunc(dh.HIR_FROM) <= trunc(get_utc_date())
                                        AND trunc(dh.HIR_TO) >= trunc(get_utc_date())))
                                   AND du.usr_rowstatus = 0
                            GROUP BY du.USR_NAME, dh.HIR_FROM, dh.HIR_TO)
                        WHERE Permission = 2
                        """;
        // The vessel id is awaited before the query runs and is bound to :vesselId.
        return await _dbConnection.QueryAsync<string>(sql, new
        {
            vesselId = await GetVesselId()
        });
    }
}
