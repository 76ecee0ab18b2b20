/*
 * Ends a user's active login for a given IP address inside one database transaction. The handler
 * looks up the login with the inherited GetActiveLogin, then stamps DV_LOGIN with the logout time
 * and a manual or remote logout flag. The transaction is committed only when the update touched
 * exactly one row. Every other path returns without committing.
 */
using System.Net;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using Microsoft.Extensions.Options;

namespace IxdeTec.Ship.Application.Domain.Internet.Login.Commands;

public class LogoutCommand : IRequest<(bool?, ErrorResult)>
{
    public long UserId { get; set; }
    public string? IpAddress { get; set; }
    public string? RequesterIpAddress { get; set; }
}

public class LogoutHandler(System.Data.Common.DbConnection dbConnection) : LoginHandler(dbConnection), IRequestHandler<LogoutCommand, (bool?, ErrorResult)>
{
    public async Task<(bool?, ErrorResult)> Handle(LogoutCommand command, CancellationToken cancellationToken)
    {
        await using var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        var loginId = await GetActiveLogin(command.IpAddress, command.UserId);

        if (loginId == null)
        {
            // A missing active login counts as success with a false value, not as an error.
            return ErrorResult.Success(false);
        }

        // The logout is manual when the requester's address equals the login's address, and remote
        // when it is any other address.
        var manualLogout = command.IpAddress == command.RequesterIpAddress;

        if (!await Logout(loginId.Value, manualLogout))
        {
            return ErrorResult.Failure<bool?>(HttpStatusCode.BadRequest, "Could not logout");
        }

        await transaction.CommitAsync(cancellationToken);
        return ErrorResult.Success(true);
    }

    private async Task<bool> Logout(long loginId, bool manualLogout)
    {
        var now = DateTime.UtcNow;
        // Only these two fixed column names are interpolated into the SQL, so the statement
        // differs only in which flag it sets.
        var row = manualLogout ? "LOG_MANUALLOGOUT" : "LOG_REMOTELOGOUT";
        var sql = $@"UPDATE DV_LOGIN
                         SET LOG_LOGGEDON = 0,
                             LOG_LOGOUTTIME = :now,
                             LOG_LOGONEXPIRE = :now,
                             LOG_LASTHEARDOF = :now,
                             {row} = 1
                         WHERE LOG_LOGINID = :loginId";
        // The same UTC timestamp is written to logout time, expiry and last-heard, so the login
        // expires at the moment it is logged out.
        var rows = await _dbConnection.ExecuteAsync(sql, new { loginId, now });
        // LOG_LOGINID should match one row, and any other count makes Handle return BadRequest.
        return rows == 1;
    }
}
