/*
 * Deletes a role app password row by id, but only when the caller is its creator. Dapper binds :Id
 * and :CreatorAccountId from the record's properties, and a mismatch deletes nothing without
 * raising an error.
 */
using System.Data.Common;
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.RoleAppPassword;

public record DeleteRoleAppPassword(long Id, long CreatorAccountId) : IRequest;

public class DeleteRoleAppPasswordHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<DeleteRoleAppPassword>
{
    public async Task Handle(DeleteRoleAppPassword request, CancellationToken cancellationToken)
    {
        const string deleteQuery = "DELETE FROM DV_ROLEAPPPASSWORD WHERE RAP_ROLEAPPPASSWORDID = :Id AND USR_USERID_CREATOR = :CreatorAccountId";
        await _dbConnection.ExecuteAsync(deleteQuery, request);
    }
}
