/*
 * Reports whether any user group reached through a user membership carries the needs-approval
 * flag. It takes the maximum of that flag over all membership rows in one SQL query.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.Queries
{
    public class GetNeedsApprovalQuery : IRequest<bool>
    {
    }

    public class GetNeedsApprovalHandler : BaseHandler, IRequestHandler<GetNeedsApprovalQuery, bool>
    {
        public GetNeedsApprovalHandler(DbConnection dbConnection) : base(dbConnection) { }

        public Task<bool> Handle(GetNeedsApprovalQuery query, CancellationToken cancellationToken)
        {
            // Only rows whose user and group row status is 0 or null are counted. NVL turns a
            // missing flag, such as a user with no group, into 0. For example, flags 0, null and 1
            // give a MAX of 1, which is read as true.
            var sql = @"SELECT MAX(NVL(dug.USG_NEEDSAPPROVAL, 0))
                        FROM DV_USER du
                        LEFT JOIN DV_USERGROUPMEMBER dum ON dum.USR_USERID = du.USR_USERID
                        LEFT JOIN DV_USERGROUP dug ON dug.USG_USERGROUPID = dum.USG_USERGROUPID
                        WHERE NVL(du.USR_ROWSTATUS, 0) = 0
                              AND NVL(dug.USG_ROWSTATUS, 0) = 0";
            return _dbConnection.QueryFirstOrDefaultAsync<bool>(sql);
        }
    }
}
