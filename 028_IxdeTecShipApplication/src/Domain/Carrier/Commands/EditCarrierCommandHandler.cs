/*
 * Edits a carrier's connection settings. It walks from the carrier configuration id to its vessel
 * equipment and then to its modem row, and updates all three tables in one transaction. If either
 * lookup finds nothing, it returns NotFound before any update runs.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.Carrier.Commands;

public class EditCarrierCommandHandler : BaseHandler, IRequestHandler<EditCarrierCommand, ErrorResult>
{
    public EditCarrierCommandHandler(DbConnection dbConnection)
        : base(dbConnection)
    {}

    /// <summary>
    /// The updates run in order: modem, then equipment, then carrier configuration. Exceptions are
    /// not caught; they pass to the caller after the finally block disposes the transaction.
    /// </summary>
    public async Task<ErrorResult> Handle(EditCarrierCommand command, CancellationToken cancellationToken)
    {
        DbTransaction transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);
        try
        {
            // QueryFirstOrDefaultAsync<long?> gives null when no row matches or the column is
            // null, and the check below treats both cases as not found.
            var vesselEquipmentId = await GetVesselEquipmentId(command.CarrierVesselConfId);

            if(vesselEquipmentId is null)
            {
                // Returning here skips the commit, so disposing the transaction in finally rolls
                // it back; no update has run yet in any case.
                return ErrorResult.Failure(HttpStatusCode.NotFound, "The carrier was not found");
            }

            var modemVesselId = await GetModemVesselId(vesselEquipmentId.Value);

            if(modemVesselId is null)
            {
                return ErrorResult.Failure(HttpStatusCode.NotFound, "The carrier was not found");
            }
        
            // Done before the configuration update, but all three updates commit together.
            await UpdateModemVessel(command, modemVesselId!.Value);

            await UpdateVesselEquipment(command, vesselEquipmentId.Value);

            await UpdateCarrierVesselConf(command);

            await transaction.CommitAsync(cancellationToken);

            return ErrorResult.Success();
        }
        finally
        {
            // Disposing a transaction that was never committed rolls it back in ADO.NET, so this
            // also covers the early returns and exceptions.
            if(transaction is not null)
            {
                await transaction.DisposeAsync();
            }
            
        }
    }

    private Task UpdateCarrierVesselConf(EditCarrierCommand command)
    {
        var query = @"UPDATE DV_CARRIERVESSELCONF cvc
                        SET cvc.CVC_SECUREACTIVATED = :TlsEnabled
                        WHERE cvc.CVC_CARRIERVESSELID = :Id";
        // TlsEnabled is stored as 1 or 0 in CVC_SECUREACTIVATED.
        return _dbConnection.ExecuteAsync(query,
            new
            {
                TlsEnabled = command.TlsEnabled ? 1 : 0,
                Id = command.CarrierVesselConfId
            });
    }

    private Task UpdateModemVessel(EditCarrierCommand command, long modemVesselId)
    {
        // TLS decides which column pair is written. With TLS the secure hostname and port get the
        // new values; without it, the plain pair does. The other pair keeps its old values.
        var query = command.TlsEnabled ? 
                @"UPDATE DV_MODEMVESSEL dm
                    SET 
	                    dm.MDV_IPHOSTNAMESECURE = :Hostname,
	                    dm.MDV_IPPORTSECURE = :Port
                    WHERE dm.MDV_MODEMVESSELID = :Id" :
                @"UPDATE DV_MODEMVESSEL dm
                    SET 
	                    dm.MDV_IPHOSTNAME = :Hostname, 
	                    dm.MDV_IPPORT = :Port
                    WHERE dm.MDV_MODEMVESSELID = :Id";

        return _dbConnection.ExecuteAsync(query, 
            new
            {
                Hostname = command.Hostname,
                Port = command.Port,
                Id = modemVesselId
            });
    }

    private Task UpdateVesselEquipment(EditCarrierCommand command, long vesselEquipmentId)
    {
        var query = @"UPDATE DV_VESSELEQUIPMENT ve
                        SET	
	                        ve.VEQ_GATEWAYIP = :GatewayIp,
	                        ve.VEQ_EQUIPMENTIP = :EquipmentIp
                        WHERE ve.VEQ_VESSELEQUIPMENTID = :Id";

        return _dbConnection.ExecuteAsync(query, new
        {
            GatewayIp = command.GatewayIp,
            EquipmentIp = command.EquipmentIp,
            Id = vesselEquipmentId
        });
    }

    /// <summary>
    /// Reads the vessel equipment id stored on the carrier configuration row.
    /// </summary>
    private Task<long?> GetVesselEquipmentId(long carrierVesselConfId)
    {
        var query = @"SELECT VEQ_VESSELEQUIPMENTID 
                        FROM DV_CARRIERVESSELCONF dc 
                        WHERE dc.CVC_CARRIERVESSELID = :carrierVesselConfId";

        return _dbConnection.QueryFirstOrDefaultAsync<long?>(query, new { carrierVesselConfId = carrierVesselConfId });
    }

    /// <summary>
    /// Reads the modem id stored on the vessel equipment row.
    /// </summary>
    private Task<long?> GetModemVesselId(long vesselEquipmentId)
    {
        var query = @"SELECT dv.MDV_MODEMVESSELID 
                        FROM DV_VESSELEQUIPMENT dv 
                        WHERE dv.VEQ_VESSELEQUIPMENTID = :vesselEquipmentId";

        return _dbConnection.QueryFirstOrDefaultAsync<long?>(query, new { vesselEquipmentId = vesselEquipmentId });
    }
}
