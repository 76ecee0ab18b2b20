/*
 * Files a new password-reset request for the user whose email matches, ignoring case. Handle opens
 * a transaction and returns NotFound for an unknown email. It refuses when the user already has a
 * pending request (status 0), then inserts a pending row and commits only when exactly one row was
 * inserted.
 */
using IxdeTec.Ship.Application.Dtos.Password.ResetPassword;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.Password.Commands
{
    public class RequestResetPasswordCommand : RequestResetPasswordDto, IRequest<ErrorResult>
    {
    }

    public class RequestResetPasswordHandler : BaseHandler, IRequestHandler<RequestResetPasswordCommand, ErrorResult>
    {

        public RequestResetPasswordHandler(DbConnection dbConnection)
            : base(dbConnection)
        {
        }

        public async Task<ErrorResult> Handle(RequestResetPasswordCommand command, CancellationToken cancellationToken)
        {
            var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);
            long? userId = await GetUserId(command.Email);

            if (userId == null)
            {
                return ErrorResult.Failure(HttpStatusCode.NotFound, "User not found");
            }

            // Any pending row blocks a second request; rows with any other status do not count.
            if (await CountCurrentResetPasswordRequests(userId!.Value) > 0)
            {
                return ErrorResult.Failure(HttpStatusCode.BadRequest, "Password reset already requested");
            }

            if (!await RequestResetPassword(userId.Value))
            {
                return ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not request reset password");
            }

            await transaction.CommitAsync(cancellationToken);

            return ErrorResult.Success();
        }

        private async Task<bool> RequestResetPassword(long userId)
        {
            // The id puts the vessel id in front of the sequence value: vessel 7 and sequence 42
            // give 7 * 1000000000 + 42 = 7000000042, which keeps ids from different vessels apart
            // while the sequence stays below 1000000000.
            var sql = $@"INSERT INTO DV_RESETPASSWORD (
                            RSP_RESETPASSWORDID,
                            USR_USERID,
                            RSP_REQUESTTIME,
                            VES_VESSELID,
                            RSP_STATUS)
                        VALUES (
                            (:vesselId * 1000000000) + DV_RESETPASSWORD_SEQ.NEXTVAL,
                            :userId,
                            get_utc_date(),
                            :vesselId,
                            0)";

            // The vessel id comes from BaseHandler.GetVesselId and fills both the id prefix and
            // VES_VESSELID; any result other than exactly one affected row reports failure, and
            // Handle then returns without committing.
            return await _dbConnection.ExecuteAsync(sql, new { userId, vesselId = await GetVesselId() }) == 1;
        }

        private Task<int> CountCurrentResetPasswordRequests(long userId)
        {
            var sql = $@"SELECT COUNT(*) FROM DV_RESETPASSWORD WHERE USR_USERID = :userId AND RSP_STATUS = 0";

            return _dbConnection.QueryFirstOrDefaultAsync<int>(sql, new { userId });
        }

        private Task<long?> GetUserId(string email)
        {
            var sql = $@"SELECT USR_USERID FROM DV_USER WHERE LOWER(USR_EMAIL) = LOWER(:email)";

            // Returns null when no user matches, which Handle turns into NotFound; when several
            // users share an email, only the first row is used.
            return _dbConnection.QueryFirstOrDefaultAsync<long?>(sql, new { email });
        }
    }
}
