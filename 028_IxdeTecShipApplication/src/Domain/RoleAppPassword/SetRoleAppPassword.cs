/*
 * Stamps a role app password's last-used time with the current UTC time, matched by id. Deleted
 * rows are not excluded, and an unknown id updates nothing.
 */
using System.Data.Common;
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.RoleAppPassword;

public record SetRoleAppPasswordLastUsed(long Id) : IRequest;

public class SetRoleAppPasswordLastUsedHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<SetRoleAppPasswordLastUsed>
{
    public async Task Handle(SetRoleAppPasswordLastUsed request, CancellationToken cancellationToken)
    {
        const string updateQuery = @"UPDATE DV_ROLEAPPPASSWORD SET RAP_LASTUSED = :UtcNow WHERE RAP_ROLEAPPPASSWORDID = :Id";
        await _dbConnection.ExecuteAsync(updateQuery, new { request.Id, UtcNow = DateTime.UtcNow });
    }
}
