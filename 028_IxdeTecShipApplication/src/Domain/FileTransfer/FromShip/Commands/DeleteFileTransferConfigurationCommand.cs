/*
 * Soft-deletes a from-ship file transfer configuration by setting its row status to 2 inside a
 * transaction. It commits only when exactly one row changed and otherwise returns a BadRequest
 * failure.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application.Domain.FileTransfer.FromShip.Commands
{
    public class DeleteFileTransferConfigurationCommand : IRequest<ErrorResult>
    {
        public long Id { get; set; }
    }

    public class DeleteFileTransferConfigurationHandler : BaseHandler, IRequestHandler<DeleteFileTransferConfigurationCommand, ErrorResult>
    {
        public DeleteFileTransferConfigurationHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
        {
        }

        public async Task<ErrorResult> Handle(DeleteFileTransferConfigurationCommand command, CancellationToken cancellationToken)
        {
            var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);
            try
            {
                if (!await DeleteFileTransferConfiguration(command.Id))
                    return ErrorResult.Failure(System.Net.HttpStatusCode.BadRequest, "Could not delete filetransfer configuration");

                await transaction.CommitAsync(cancellationToken);
                return ErrorResult.Success();
            }
            finally
            {
                if (transaction != null)
                    await transaction.DisposeAsync();
            }
        }

        public async Task<bool> DeleteFileTransferConfiguration(long id)
        {
            // Rows with status 2 drop out of the list and job queries, which keep only NVL(status,
            // 0) < 2. The WHERE clause has no status check, so deleting an already deleted id
            // still matches one row and succeeds, while an unknown id matches none.
            var sql = "UPDATE DV_THIRDPARTYOUT SET TPO_ROWSTATUS = 2  WHERE TPO_THIRDPARTYOUTID  = :id";
            return await _dbConnection.ExecuteAsync(sql, new { id }) == 1;
        }
    }
}
