/*
 * Deletes a firewall rule and its destinations, and commits only when exactly one rule row was
 * removed.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Firewall.Commands;

public class DeleteFirewallCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
}

public class DeleteFirewallHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<DeleteFirewallCommand, ErrorResult>
{
    public async Task<ErrorResult> Handle(DeleteFirewallCommand command, CancellationToken cancellationToken)
    {
        var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        try
        {
            // Destinations go first, so none is left referencing a deleted rule; a rule with no
            // destinations deletes zero rows here without error.
            await _dbConnection.ExecuteAsync("DELETE FROM DV_OLADESTINATION WHERE OLA_ONLINEACCESSRIGHTID = :Id", new { command.Id });
            if (await _dbConnection.ExecuteAsync("DELETE FROM DV_ONLINEACCESSRIGHT WHERE OLA_ONLINEACCESSRIGHTID = :Id", new { command.Id }) != 1)
            {
                // A missing rule returns NotFound before CommitAsync, so the destination deletion
                // is disposed uncommitted.
                return ErrorResult.Failure(HttpStatusCode.NotFound, "Firewall rule not found");
            }

            await transaction.CommitAsync(cancellationToken);

            return ErrorResult.Success();
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }
}
