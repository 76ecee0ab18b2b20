/*
 * Updates the skip value of one live carrier configuration through a command, and answers NotFound
 * when the update touches no row.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using System.Data.Common;
using System.Net;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Communication.Equipment.Commands;

/// <summary>Sets CVC_SKIP of a carrier configuration.</summary>
public class SkipEquipmentCommand : IRequest<ErrorResult>
{
    /// <summary>
    /// CVC_CARRIERVESSELID of the configuration to change.
    /// </summary>
    public long ConfigurationId { get; set; }
    /// <summary>
    /// Written to CVC_SKIP as given; the handler does not range-check it.
    /// </summary>
    public int Skip { get; set; }
}

public class SkipEquipmentHandler : BaseHandler, IRequestHandler<SkipEquipmentCommand, ErrorResult>
{
    public SkipEquipmentHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<ErrorResult> Handle(SkipEquipmentCommand command, CancellationToken cancellationToken)
    {
        var sql = @"UPDATE DV_CARRIERVESSELCONF
                        SET CVC_SKIP = :Skip
                        WHERE CVC_CARRIERVESSELID = :ConfigurationId AND NVL(CVC_ROWSTATUS, 0) < 2";

        var affected = await _dbConnection.ExecuteAsync(sql, new { command.Skip, command.ConfigurationId });

        // Zero rows means the id is unknown or its row status is 2 or above; both give 404.
        return affected == 1
            ? ErrorResult.Success()
            : ErrorResult.Failure(HttpStatusCode.NotFound, "The communication equipment was not found");
    }
}
