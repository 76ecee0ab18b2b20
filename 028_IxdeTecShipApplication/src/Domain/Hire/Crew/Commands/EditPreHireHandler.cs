/*
 * Changes the end date of one pre-hire, identified by HireId, to the given ToDate. UpdatePreHire
 * owns its own transaction, and the handler turns a false result into a BadRequest.
 */
using Dapper;
using IxdeTec.Ship.Application.Dtos.Hire;
using IxdeTec.Ship.Application.Infrastructure;
using System.Data.Common;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Crew.Commands;

public class EditPreHireCommand : IRequest<ErrorResult>
{
    public long HireId { get; set; }
    public HireDto HireInfo { get; set; }

    public DateTime ToDate { get; set; }
}

public class EditPreHireHandler : BaseHandler, IRequestHandler<EditPreHireCommand, ErrorResult>
{
    public EditPreHireHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<ErrorResult> Handle(EditPreHireCommand command, CancellationToken cancellationToken)
    {
        if (!await UpdatePreHire(command.HireId, command.ToDate, cancellationToken))
        {
            return ErrorResult.Failure(System.Net.HttpStatusCode.BadRequest, "Could not update pre-hire");
        }

        return ErrorResult.Success();
    }

    private async Task<bool> UpdatePreHire(long hireId, DateTime toDate, CancellationToken cancellationToken)
    {
        // The transaction lives inside the helper, so the commit or rollback has already happened
        // when Handle sees the result.
        await using var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        // TRUNC stores midnight of the given day, dropping any time part.
        const string sql = @"UPDATE DV_PREHIRE 
                    SET PHI_TO = TRUNC(:toDate) 
                WHERE PHI_PREHIREID = :hireId";

        // Exactly one row means the id matched. Zero rows means an unknown id, which rolls back
        // and reports false.
        if (await _dbConnection.ExecuteAsync(sql, new {toDate = toDate, hireId = hireId}) == 1)
        {
            await transaction.CommitAsync(cancellationToken);
            return true;
        }
        
        await transaction.RollbackAsync(cancellationToken);
        return false;
    }
}
