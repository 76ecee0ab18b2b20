/*
 * Removes one pending-mail row by its id with a single parameterised DELETE; an id that matches no
 * row simply deletes nothing.
 */
using System.Data.Common;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Commands;

public record DeletePendingMail(long Id) : IRequest;

public class DeletePendingMailHandler(DbConnection dbConnection) : IRequestHandler<DeletePendingMail>
{
    private readonly DbConnection _dbConnection = dbConnection;

    public async Task Handle(DeletePendingMail request, CancellationToken cancellationToken)
    {
        var sql = @"DELETE FROM DV_PENDINGMAIL dp WHERE dp.PEM_PENDINGMAILID = :Id";

        await _dbConnection.ExecuteAsync(sql, new { request.Id});
    }
}
