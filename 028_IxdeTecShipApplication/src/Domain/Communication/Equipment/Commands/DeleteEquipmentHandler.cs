/*
 * Soft-deletes a carrier configuration and the vessel equipment it points to. Handle first asks
 * MediatR for the default carrier id and refuses that configuration. It then marks the
 * configuration row as deleted, then the equipment row, and commits only when each update hits
 * exactly one row. Any early return leaves the transaction uncommitted when the await using
 * disposes it.
 */
using IxdeTec.Ship.Application.Domain.Carrier.Queries;
using IxdeTec.Ship.Application.Dtos.Shared;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Communication.Equipment.Commands;

public class DeleteEquipmentHandler : BaseHandler, IRequestHandler<DeleteEquipmentCommand, ErrorResult>
{
    private readonly IMediator _mediator;

    public DeleteEquipmentHandler(DbConnection dbConnection, IMediator mediator) : base(dbConnection)
    {
        _mediator = mediator;
    }

    public async Task<ErrorResult> Handle(DeleteEquipmentCommand command, CancellationToken cancellationToken)
    {
        await using var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        var (defaultCarrierId, defaultCarrierErrorResult) = await _mediator.Send(new GetDefaultCarrierIdQuery(), cancellationToken);

        if (defaultCarrierErrorResult is not null)
        {
            return defaultCarrierErrorResult;
        }

        // The configuration whose id equals the default carrier id is refused with 400 before
        // anything is written.
        if (defaultCarrierId == command.ConfigurationId)
        {
            return ErrorResult.Failure(System.Net.HttpStatusCode.BadRequest, "Cannot delete default carrier");
        }

        var isDeleted = await DeleteCvc(command.ConfigurationId);

        if (!isDeleted)
        {
            return ErrorResult.Failure(System.Net.HttpStatusCode.BadRequest, "Could not delete carrier configuration");
        }

        // DeleteVeq reaches the equipment through the configuration row. DeleteCvc has only
        // updated that row, not removed it, so the subquery still resolves.
        isDeleted = await DeleteVeq(command.ConfigurationId);

        if (!isDeleted)
        {
            return ErrorResult.Failure(System.Net.HttpStatusCode.BadRequest, "Could not delete vessel equipment");
        }

        await transaction.CommitAsync(cancellationToken);

        return ErrorResult.Success();
    }

    /// <summary>
    /// Clearing CVC_PRIORITY takes the configuration out of the priority order, because
    /// EditEquipmentPriorityHandler only considers rows with a priority. Scheduling is switched off
    /// as well. Returns true only when exactly one row is affected; zero means no configuration has
    /// that id.
    /// </summary>
    private async Task<bool> DeleteCvc(long configurationId)
    {
        string sql = @"UPDATE DV_CARRIERVESSELCONF
                        SET CVC_ROWSTATUS = :Status,
                            CVC_SCHEDULINGALLOWED = 0,
                            CVC_PRIORITY = NULL
                        WHERE CVC_CARRIERVESSELID = :configurationId";

        var affected = await _dbConnection.ExecuteAsync(sql, new
        {
            configurationId,
            Status = RowStatus.Deleted
        });

        return affected == 1;
    }

    /// <summary>
    /// Returns true only when the subquery's equipment row was updated exactly once; zero affected
    /// rows makes Handle stop before the commit.
    /// </summary>
    private async Task<bool> DeleteVeq(long configurationId)
    {
        var sql = @"UPDATE DV_VESSELEQUIPMENT
                        SET VEQ_ROWSTATUS = :Status
                        WHERE VEQ_VESSELEQUIPMENTID = (SELECT dc.VEQ_VESSELEQUIPMENTID
                                                       FROM DV_CARRIERVESSELCONF dc
                                                       WHERE dc.CVC_CARRIERVESSELID = :configurationId)";

        var affected = await _dbConnection.ExecuteAsync(sql, new
        {
            configurationId,
            Status = RowStatus.Deleted
        });

        return affected == 1;
    }
}
