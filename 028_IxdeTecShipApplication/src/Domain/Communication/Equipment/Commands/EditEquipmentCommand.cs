/*
 * Applies an edit of a communication equipment entry inside one transaction. Handle first checks
 * that the given equipment and modem ids belong to a live configuration. It then updates the
 * vessel modem through the inherited EditModemVessel, the DV_VESSELEQUIPMENT row and the
 * DV_CARRIERVESSELCONF row, and finally forwards any size permissions to
 * EditSizeRestrictionCommand via MediatR. The commit comes last, so a failure at the modem step or
 * a non-null result from the size step returns without committing.
 */
using IxdeTec.Ship.Application.Domain.Communication.SizeRestriction.Command;
using Dapper;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Dtos.Communication.Equipment;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Communication.Equipment.Commands;

public class EditEquipmentCommand: IRequest<ErrorResult>
{
    public long ConfigurationId { get; set; }
    public EditEquipmentDto Equipment { get; set; } = null!;
}

/// <summary>
/// Writes the ship modem, the equipment and the configuration as CreateEquipmentHandler made
/// them, then the size limits (EditSizeRestrictionCommand), in one transaction. Priority and
/// skip keep their own commands.
/// </summary>
public class EditEquipmentHandler : EquipmentHandler, IRequestHandler<EditEquipmentCommand, ErrorResult>
{
    private readonly IMediator _mediator;

    public EditEquipmentHandler(DbConnection dbConnection, IMediator mediator) : base(dbConnection)
    {
        _mediator = mediator;
    }

    public async Task<ErrorResult> Handle(EditEquipmentCommand command, CancellationToken cancellationToken)
    {
        var equipment = command.Equipment;
        await using var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        // The equipment and modem ids must be the configuration's own.
        var found = await _dbConnection.QueryFirstOrDefaultAsync<int>(
            @"SELECT COUNT(*) FROM DV_CARRIERVESSELCONF cvc
                JOIN DV_VESSELEQUIPMENT veq ON veq.VEQ_VESSELEQUIPMENTID = cvc.VEQ_VESSELEQUIPMENTID
                WHERE cvc.CVC_CARRIERVESSELID = :ConfigurationId AND NVL(cvc.CVC_ROWSTATUS, 0) < 2
                AND veq.VEQ_VESSELEQUIPMENTID = :EquipmentId AND veq.MDV_MODEMVESSELID = :ModemVesselId",
            new { command.ConfigurationId, equipment.EquipmentId, equipment.ModemVesselId });

        if (found != 1)
        {
            return ErrorResult.Failure(HttpStatusCode.NotFound, "The communication equipment was not found");
        }

        // The parameter bag starts from all of the DTO's properties. The three Add calls then
        // replace the boolean flags with 1 or 0 under the same names.
        var param = new DynamicParameters(equipment);
        param.Add("NoCarrierIsOk", Convert.ToInt32(equipment.NoCarrierIsOk));
        param.Add("ToggleDtr", Convert.ToInt32(equipment.ToggleDtr));
        param.Add("IgnoreAtCommands", Convert.ToInt32(equipment.IgnoreAtCommands));
        if (!await EditModemVessel(param))
        {
            return ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not edit communication equipment, failed at editing vessel modem");
        }

        // Both rows were matched by the lookup above, so these updates key directly on EquipmentId
        // and ConfigurationId.
        await _dbConnection.ExecuteAsync(
            @"UPDATE DV_VESSELEQUIPMENT
                SET CAT_CARRIERID = :CarrierId, VEQ_DESCRIPTION = :Description, VEQ_GATEWAYIP = :GatewayIp,
                    VEQ_EQUIPMENTIP = :EquipmentIp, VEQ_COMTIMEOUT = :ComTimeout
                WHERE VEQ_VESSELEQUIPMENTID = :EquipmentId",
            new { equipment.CarrierId, equipment.Description, equipment.GatewayIp, equipment.EquipmentIp, equipment.ComTimeout, equipment.EquipmentId });

        await _dbConnection.ExecuteAsync(
            @"UPDATE DV_CARRIERVESSELCONF
                SET CVC_ROWSTATUS = :Disabled, CVC_SCHEDULINGALLOWED = :SchedulingAllowed, CVC_SECUREACTIVATED = :SecureActivated,
                    CVC_ENABLEPING = :EnablePing, CVC_CHANGESTDGTW = :ChangeStandardGateway, CVC_IPRASPROFILE = :IpRasProfile,
                    CVC_ASYNCRAS = :AsyncRas, CVC_ALWAYSCLOSEFBB = :AlwaysCloseFbb, CVC_DESCRIPTION = :Description
                WHERE CVC_CARRIERVESSELID = :ConfigurationId",
            new
            {
                Disabled = Convert.ToInt32(equipment.Disabled),
                SchedulingAllowed = Convert.ToInt32(equipment.SchedulingAllowed),
                SecureActivated = Convert.ToInt32(equipment.SecureActivated),
                EnablePing = Convert.ToInt32(equipment.EnablePing),
                ChangeStandardGateway = Convert.ToInt32(equipment.ChangeStandardGateway),
                equipment.IpRasProfile,
                AsyncRas = Convert.ToInt32(equipment.AsyncRas),
                AlwaysCloseFbb = Convert.ToInt32(equipment.AlwaysCloseFbb),
                equipment.Description,
                command.ConfigurationId
            });

        // A null or empty permission list skips the size restriction step entirely.
        if (equipment.EditSizePermission?.Any() == true)
        {
            var error = await _mediator.Send(new EditSizeRestrictionCommand { editSizePermission = equipment.EditSizePermission }, cancellationToken);
            if (error is not null)
            {
                return error;
            }
        }

        await transaction.CommitAsync(cancellationToken);

        return ErrorResult.Success();
    }
}
