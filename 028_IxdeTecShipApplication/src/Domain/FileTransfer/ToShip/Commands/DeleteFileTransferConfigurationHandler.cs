/*
 * Soft-deletes a to-ship file transfer configuration by setting its TPI_ROWSTATUS to 2, the value
 * GetFileTransferConfigurationsHandler filters out. The update runs inside a transaction that is
 * committed only when exactly one row changed.
 */
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using System.Data.Common;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.FileTransfer.ToShip.Commands;

public class DeleteFileTransferConfigurationCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
}

public class DeleteFileTransferConfigurationHandler : BaseHandler, IRequestHandler<DeleteFileTransferConfigurationCommand, ErrorResult>
{

    public DeleteFileTransferConfigurationHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<ErrorResult> Handle(DeleteFileTransferConfigurationCommand command, CancellationToken cancellationToken)
    {
        await using var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        // False also covers an unknown id: zero rows updated gives BadRequest and no commit.
        if (!await DeleteFileTransferConfiguration(command.Id))
        {
            return ErrorResult.Failure(System.Net.HttpStatusCode.BadRequest, "Could not delete filetransfer configuration");
        }
        await transaction.CommitAsync(cancellationToken);

        return ErrorResult.Success();
    }

    public async Task<bool> DeleteFileTransferConfiguration(long id)
    {
        string sql  = "UPDATE DV_THIRDPARTYIN SET TPI_ROWSTATUS = 2 " +
            " WHERE TPI_THIRDPARTYINID  = :id";

        // The WHERE clause tests only the id, so deleting an already deleted row matches it again
        // and returns true.
        return (await _dbConnection.ExecuteAsync(sql, new { id = id }) == 1);
    }
}
