/*
 * Edits a connection method's address and TLS flag in one transaction: it finds the method's modem
 * through its vessel equipment, updates either the secure or the plain host and port of that
 * modem, then stores the TLS choice on the carrier configuration.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

/// <summary>
/// Sets a connection method's host and port and its TLS flag: with TLS on the secure modem pair is
/// written, else the plain one, as EditCarrierCommandHandler does.
/// </summary>
public class EditConfigQueryHandler : BaseHandler, IRequestHandler<EditConfigQuery, ErrorResult>
{
    public EditConfigQueryHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<ErrorResult> Handle(EditConfigQuery command, CancellationToken cancellationToken)
    {
        await using var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        // An unknown id, or a method without equipment, gives null here; row status is not
        // checked, so deleted configurations are still found.
        var modemVesselId = await _dbConnection.QueryFirstOrDefaultAsync<long?>(
            @"SELECT veq.MDV_MODEMVESSELID FROM DV_CARRIERVESSELCONF cvc
                JOIN DV_VESSELEQUIPMENT veq ON veq.VEQ_VESSELEQUIPMENTID = cvc.VEQ_VESSELEQUIPMENTID
                WHERE cvc.CVC_CARRIERVESSELID = :MethodId", new { command.MethodId });
        // Returning here disposes the transaction before any write, so nothing changes.
        if (modemVesselId is null)
        {
            return ErrorResult.Failure(HttpStatusCode.NotFound, "The connection method was not found");
        }

        // Only one host and port pair is written; the other pair keeps its stored values.
        var sql = command.TlsEnabled
            ? "UPDATE DV_MODEMVESSEL SET MDV_IPHOSTNAMESECURE = :Hostname, MDV_IPPORTSECURE = :Port WHERE MDV_MODEMVESSELID = :modemVesselId"
            : "UPDATE DV_MODEMVESSEL SET MDV_IPHOSTNAME = :Hostname, MDV_IPPORT = :Port WHERE MDV_MODEMVESSELID = :modemVesselId";
        await _dbConnection.ExecuteAsync(sql, new { command.Hostname, command.Port, modemVesselId });
        await _dbConnection.ExecuteAsync(
            "UPDATE DV_CARRIERVESSELCONF SET CVC_SECUREACTIVATED = :TlsEnabled WHERE CVC_CARRIERVESSELID = :MethodId",
            new { TlsEnabled = command.TlsEnabled ? 1 : 0, command.MethodId });

        await transaction.CommitAsync(cancellationToken);

        return ErrorResult.Success();
    }
}
