/*
 * Switches a configuration's scheduling flag on or off with a single update, and reports 404 when
 * no live configuration matches.
 */
using Dapper;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Communication.Equipment.Commands;

public class EditAutomaticConnectionCommand: IRequest<ErrorResult>
{
    public long ConfigurationId { get; set; }
    public bool Enabled { get; set; }
}

/// <summary>
/// Automatic connection is the configuration's scheduling flag (CVC_SCHEDULINGALLOWED), which
/// EquipmentDto reads back as SchedulingAllowed.
/// </summary>
public class EditAutomaticConnectionHandler : BaseHandler, IRequestHandler<EditAutomaticConnectionCommand, ErrorResult>
{
    public EditAutomaticConnectionHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<ErrorResult> Handle(EditAutomaticConnectionCommand command, CancellationToken cancellationToken)
    {
        var sql = @"UPDATE DV_CARRIERVESSELCONF
                        SET CVC_SCHEDULINGALLOWED = :Enabled
                        WHERE CVC_CARRIERVESSELID = :ConfigurationId AND NVL(CVC_ROWSTATUS, 0) < 2";

        // The flag is written as 1 or 0. Rows whose status is 2 or higher are skipped, with a null
        // status counted as 0, so a deleted configuration gives zero affected rows and the
        // NotFound result.
        var affected = await _dbConnection.ExecuteAsync(sql, new
        {
            Enabled = Convert.ToInt32(command.Enabled),
            command.ConfigurationId
        });

        return affected == 1
            ? ErrorResult.Success()
            : ErrorResult.Failure(HttpStatusCode.NotFound, "The communication equipment was not found");
    }
}
