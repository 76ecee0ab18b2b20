/*
 * Sets the status column of one DV_PENDINGMAIL row, chosen by its id, with a Dapper update that
 * binds both values as parameters.
 */
using Dapper;
using MediatR;
using IxdeTec.Ship.Worker.Service.Entities.Mail;
using System.Data.Common;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Commands;

public record SetPendingMailStatus(long PendingMailId, PendingMailStatus Status) : IRequest;
public class SetPendingMailStatusHandler : IRequestHandler<SetPendingMailStatus>
{
    private readonly DbConnection _dbConnection;
    public SetPendingMailStatusHandler(DbConnection dbConnection)
    {
        _dbConnection = dbConnection;
    }

    public async Task Handle(SetPendingMailStatus request, CancellationToken cancellationToken)
    {
        // The $ prefix has no holes, so the :Status and :PendingMailId placeholders are bound by
        // Dapper rather than pasted into the text. If no row matches the id, nothing changes and
        // no error is raised.
        var query = $"""
            UPDATE DV_PENDINGMAIL 
            SET PEM_STATUS = :Status
            WHERE PEM_PENDINGMAILID = :PendingMailId
            """;

        await _dbConnection.ExecuteAsync(query, new { request.PendingMailId, request.Status });
    }
}
