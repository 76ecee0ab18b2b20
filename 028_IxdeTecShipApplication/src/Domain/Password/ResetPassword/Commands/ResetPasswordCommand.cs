/*
 * Records an approver's answer to a pending password-reset request and, on approval, resets the
 * user's password. Handle works inside one transaction. It first confirms the request is still
 * pending, then writes the approver and the action as the new status. For Approve, it hashes the
 * user's email address with the ASP.NET Core Identity hasher and stores that as the new password.
 * A request that is missing or no longer pending yields NotFound.
 */
using IxdeTec.Ship.Application.Domain.Password.ResetPassword.Commands;
using IxdeTec.Ship.Application.Domain.Password.ResetPassword.Queries;
using IxdeTec.Ship.Application.Dtos.Login;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application.Domain.Password.ResetPassword.Commands
{
    public class ResetPasswordCommand : IRequest<ErrorResult>
    {
        public long ResetPasswordId { get; set; }
        public long ApproverId { get; set; }
        public RespondAction Action { get; set; }
    }

    public class ResetPasswordCommandHandler : BaseHandler, IRequestHandler<ResetPasswordCommand, ErrorResult>
    {
        private readonly IOptions<PasswordHasherOptions> _phoOptions;
        public ResetPasswordCommandHandler(DbConnection dbConnection,
            IOptions<PasswordHasherOptions> phoOptions)
            : base(dbConnection)
        {
            _phoOptions = phoOptions;
        }


        public async Task<ErrorResult> Handle(ResetPasswordCommand command, CancellationToken cancellationToken)
        {
            // Declared with using, so the transaction is disposed when Handle returns, including
            // on the NotFound path where nothing is written.
            using var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);
            long? resetPasswordId = await GetResetPasswordId(command.ResetPasswordId);

            if (resetPasswordId is null)
            {
                return ErrorResult.Failure(System.Net.HttpStatusCode.NotFound, "The reset password object was not found");
            }

            // The status update and the password reset share one transaction, so if ResetPassword
            // throws before the commit, neither change is committed.
            await UpdateResetPassword(command);

            if (command.Action == RespondAction.Approve)
            {
                await ResetPassword(command.ResetPasswordId);
            }

            await transaction.CommitAsync(cancellationToken);

            return ErrorResult.Success();
        }

        private Task UpdateResetPassword(ResetPasswordCommand command)
        {
            var sql = $@"UPDATE DV_RESETPASSWORD
                        SET USR_USERID_APPROVER = :ApproverId, rsp_status = :Action
                        WHERE RSP_RESETPASSWORDID = :ResetPasswordId";

            // Dapper passes the RespondAction enum as its numeric value, so rsp_status takes that
            // number and the row no longer matches the status 0 check in GetResetPasswordId.
            return _dbConnection.ExecuteAsync(sql, new { command.ResetPasswordId, command.ApproverId, command.Action });
        }

        private async Task<int> ResetPassword(long resetPasswordId)
        {
            UserDto user = await GetUser(resetPasswordId);

            var hasher = new PasswordHasher<UserDto>(_phoOptions);
            // The new password is the user's email address as stored in DV_USER; only its salted
            // Identity hash is saved.
            string hashedAndSaltedPwd = hasher.HashPassword(new UserDto(), user.Email);

            var sqlChangePassword = $@"UPDATE DV_USER
                        SET USR_HASHEDANDSALTEDPWD = :password
                        WHERE USR_USERID = :Id";

            return await _dbConnection.ExecuteAsync(sqlChangePassword, new { password = hashedAndSaltedPwd, Id = user.Id });
        }


        private Task<UserDto> GetUser(long resetPasswordId)
        {
            var sql = $@"SELECT du.USR_USERID Id,
                               du.USR_NAME Username,
                               du.USR_EMAIL Email
                        FROM DV_RESETPASSWORD dr
                        INNER JOIN DV_USER du ON du.USR_USERID = dr.USR_USERID
                        WHERE dr.RSP_RESETPASSWORDID = :resetPasswordId";

            return _dbConnection.QueryFirstOrDefaultAsync<UserDto>(sql, new { resetPasswordId });
        }

        private Task<long?> GetResetPasswordId(long resetPasswordId)
        {
            // Filtering on status 0 makes an already-answered request look the same as an unknown
            // id.
            var sql = $@"SELECT dv.RSP_RESETPASSWORDID
                        FROM DV_RESETPASSWORD dv
                        WHERE dv.RSP_RESETPASSWORDID = :resetPasswordId
                        AND dv.RSP_STATUS = 0";

            return _dbConnection.QueryFirstOrDefaultAsync<long?>(sql, new { resetPasswordId });
        }
    }
}
