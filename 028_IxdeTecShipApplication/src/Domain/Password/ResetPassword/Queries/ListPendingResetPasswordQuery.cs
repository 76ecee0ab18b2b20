/*
 * Lists password-reset requests that are still pending (status 0) with the requester's name and
 * request time, highest id first, for an approver to answer through ResetPasswordCommand.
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
    public class ListPendingResetPasswordQuery : IRequest<IEnumerable<PendingResetPasswordDto>>
    {
    }

    public class ListPendingPasswordHandler : BaseHandler, IRequestHandler<ListPendingResetPasswordQuery, IEnumerable<PendingResetPasswordDto>>
    {
        public ListPendingPasswordHandler(DbConnection dbConnection)
            : base(dbConnection)
        {
        }

        public Task<IEnumerable<PendingResetPasswordDto>> Handle(ListPendingResetPasswordQuery query, CancellationToken cancellationToken)
        {
            // The requester join is a LEFT join, so a pending request whose user row is gone still
            // appears with a null Username.
            var sql = $@"SELECT rsp.rsp_resetpasswordid Id,
                               usr.usr_name Username,
                               rsp.rsp_requesttime as RequestTime
                        FROM DV_RESETPASSWORD rsp
                        LEFT JOIN dv_user usr ON usr.usr_userid = rsp.usr_userid
                        LEFT JOIN dv_user ausr ON ausr.usr_userid = rsp.usr_userid_approver
                        WHERE rsp.rsp_status = 0
                        ORDER BY rsp_resetpasswordid DESC";

            // Because each id carries the vessel id times 1000000000, descending order groups rows
            // by vessel id before sequence.
            return _dbConnection.QueryAsync<PendingResetPasswordDto>(sql);
        }
    }
}
