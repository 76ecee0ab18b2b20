/*
 * Lists answered password-reset requests, those with status 1 or 2, with the requester's name and
 * the approver's name, newest id first.
 */
using IxdeTec.Ship.Application.Domain.Password.ResetPassword.Queries;
using IxdeTec.Ship.Application.Dtos.Password.ResetPassword;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application.Domain.Password.ResetPassword.Queries
{
    public class ListHistoryResetPasswordQuery : IRequest<IEnumerable<ResetPasswordDto>>
    {
    }

    public class ListHistoryResetPasswordHandler : BaseHandler, IRequestHandler<ListHistoryResetPasswordQuery, IEnumerable<ResetPasswordDto>>
    {
        public ListHistoryResetPasswordHandler(DbConnection dbConnection)
            : base(dbConnection)
        {
        }

        public Task<IEnumerable<ResetPasswordDto>> Handle(ListHistoryResetPasswordQuery query, CancellationToken cancellationToken)
        {
            // Both user joins are LEFT joins, so a request whose requester or approver row is
            // missing still appears, with a null name.
            var sql = $@"SELECT rsp.rsp_resetpasswordid Id,
                               usr.usr_name Username,
                               rsp.rsp_status Status,
                               rsp.rsp_requesttime RequestTime,
                               ausr.usr_name Approver,
                               rsp.rsp_approvetime ApproveTime
                         FROM DV_RESETPASSWORD rsp
                         LEFT JOIN dv_user usr ON usr.usr_userid = rsp.usr_userid
                         LEFT JOIN dv_user ausr ON ausr.usr_userid = rsp.usr_userid_approver
                         WHERE rsp.rsp_status in (1,2)
                         ORDER BY rsp_resetpasswordid DESC";

            // Ids are built as the vessel id times 1000000000 plus a sequence value, so descending
            // order sorts by vessel id first and by sequence within each vessel.
            return _dbConnection.QueryAsync<ResetPasswordDto>(sql);
        }
    }
}
