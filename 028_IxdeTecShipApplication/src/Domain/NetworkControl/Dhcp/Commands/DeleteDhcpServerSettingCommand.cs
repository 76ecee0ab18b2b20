/*
 * Deletes a DHCP server's options, leases and range row, and commits only when exactly one range
 * row was removed.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Commands;

public class DeleteDhcpServerSettingCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
}

public class DeleteDhcpServerSettingHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<DeleteDhcpServerSettingCommand, ErrorResult>
{
    public async Task<ErrorResult> Handle(DeleteDhcpServerSettingCommand command, CancellationToken cancellationToken)
    {
        var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        try
        {
            // The child rows go first, so no option or lease is left pointing at a removed range.
            await DhcpServerSettingRows.DeleteOptionsAndLeases(_dbConnection, command.Id);
            if (await _dbConnection.ExecuteAsync("DELETE FROM DV_DHCPRANGE WHERE DHR_DHCPRANGEID = :Id", new { command.Id }) != 1)
            {
                // Returning here skips CommitAsync, so the finally block disposes the transaction
                // with the child deletions uncommitted.
                return ErrorResult.Failure(HttpStatusCode.NotFound, "DHCP server not found");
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
