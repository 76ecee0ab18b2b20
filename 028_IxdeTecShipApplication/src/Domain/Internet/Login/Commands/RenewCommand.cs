/*
 * Extends a user's active login for a given IP address and returns that login's id. Inside one
 * transaction, the handler finds the login with the inherited GetActiveLogin and pushes its expiry
 * forward by the user's timeout. It commits only after exactly one row was updated.
 */
using System.Net;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using Microsoft.Extensions.Options;

namespace IxdeTec.Ship.Application.Domain.Internet.Login.Commands;

public class RenewCommand : IRequest<(long?, ErrorResult)>
{
    public long UserId { get; set; }
    public string? IpAddress { get; set; }
}

public class RenewHandler(System.Data.Common.DbConnection dbConnection) : LoginHandler(dbConnection), IRequestHandler<RenewCommand, (long?, ErrorResult)>
{
    public async Task<(long?, ErrorResult)> Handle(RenewCommand command, CancellationToken cancellationToken)
    {
        await using var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        var id = await GetActiveLogin(command.IpAddress, command.UserId);

        if (id == null)
        {
            // Unlike logout, a missing login here is a NotFound failure.
            return ErrorResult.Failure<long?>(HttpStatusCode.NotFound, "The login was not found");
        }

        if (!await RenewLogin(id.Value, command.UserId))
        {
            return ErrorResult.Failure<long?>(HttpStatusCode.BadRequest, "Could not renew login");
        }

        await transaction.CommitAsync(cancellationToken);
        return ErrorResult.Success(id);
    }

    private async Task<bool> RenewLogin(long loginId, long userId)
    {
        // The timeout is added in minutes. For example, a timeout of 30 at 12:00 UTC sets
        // LOG_LOGONEXPIRE to 12:30 and LOG_LASTHEARDOF to 12:00.
        var timeout = await GetTimeout(userId);
        var now = DateTime.UtcNow;
        var sql = @"UPDATE DV_LOGIN
                        SET LOG_LOGONEXPIRE = :expire,
                            LOG_LASTHEARDOF = :now
                        WHERE LOG_LOGINID = :loginId";
        var rows = await _dbConnection.ExecuteAsync(sql, new { loginId, now, expire = now.AddMinutes(timeout) });
        return rows == 1;
    }
}
