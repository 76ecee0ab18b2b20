/*
 * Moves a configuration one place up or down in the priority order by swapping priority values
 * with its nearest neighbour. With UseTransaction set to false, the handler neither begins,
 * commits nor disposes a transaction.
 */
using Dapper;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Communication.Equipment.Commands;

public class EditEquipmentPriorityCommand: IRequest<ErrorResult>
{
    public long ConfigurationId { get; set; }
    public PriorityAction Action { get; set; }
    public bool UseTransaction { get; set; } = true;
}

/// <summary>
/// Priority 1 comes first. An increment swaps the configuration's priority with the one before it
/// (the next smaller priority), a decrement with the one after it; at either end nothing moves.
/// Deleted configurations and those without a priority take no part.
/// </summary>
public class EditEquipmentPriorityHandler : BaseHandler, IRequestHandler<EditEquipmentPriorityCommand, ErrorResult>
{
    public EditEquipmentPriorityHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<ErrorResult> Handle(EditEquipmentPriorityCommand command, CancellationToken cancellationToken)
    {
        // The transaction is disposed in the finally block, so any return before the commit leaves
        // it uncommitted.
        var transaction = command.UseTransaction ? await _dbConnection.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            // A missing, deleted or unprioritised configuration all read as null here, and all
            // give the same 404.
            var priority = await _dbConnection.QueryFirstOrDefaultAsync<int?>(
                @"SELECT CVC_PRIORITY FROM DV_CARRIERVESSELCONF
                    WHERE CVC_CARRIERVESSELID = :ConfigurationId AND NVL(CVC_ROWSTATUS, 0) < 2",
                new { command.ConfigurationId });

            if (priority is null)
            {
                return ErrorResult.Failure(HttpStatusCode.NotFound, "The communication equipment has no priority");
            }

            // Example: with priorities 1, 2 and 3 and the configuration at 3, Increment selects
            // the rows below 3 in descending order and takes the first, priority 2. Decrement
            // finds no row above 3, so nothing is updated and the result is still success.
            var neighbourSql = command.Action == PriorityAction.Increment
                ? @"SELECT CVC_CARRIERVESSELID Id, CVC_PRIORITY Priority FROM DV_CARRIERVESSELCONF
                      WHERE NVL(CVC_ROWSTATUS, 0) < 2 AND CVC_PRIORITY < :priority
                      ORDER BY CVC_PRIORITY DESC"
                : @"SELECT CVC_CARRIERVESSELID Id, CVC_PRIORITY Priority FROM DV_CARRIERVESSELCONF
                      WHERE NVL(CVC_ROWSTATUS, 0) < 2 AND CVC_PRIORITY > :priority
                      ORDER BY CVC_PRIORITY ASC";
            var neighbour = await _dbConnection.QueryFirstOrDefaultAsync<(long Id, int Priority)?>(neighbourSql, new { priority });

            if (neighbour is { } other)
            {
                var sql = "UPDATE DV_CARRIERVESSELCONF SET CVC_PRIORITY = :Priority WHERE CVC_CARRIERVESSELID = :Id";
                // Both writes reuse one statement. The configuration first takes the neighbour's
                // priority, then the neighbour takes the old value, so in the example they end at
                // 2 and 3.
                await _dbConnection.ExecuteAsync(sql, new { other.Priority, Id = command.ConfigurationId });
                await _dbConnection.ExecuteAsync(sql, new { Priority = priority, other.Id });
            }

            if (transaction is not null)
            {
                await transaction.CommitAsync(cancellationToken);
            }

            return ErrorResult.Success();
        }
        finally
        {
            if (transaction is not null)
            {
                await transaction.DisposeAsync();
            }
        }
    }
}
