/*
 * Looks up one carrier configuration by id through MediatR: the handler appends a filter on the
 * configuration id to CarrierSql, and Dapper maps the first matching row onto a CarrierDto.
 * CarrierSql is internal and ends without a WHERE clause so that GetCurrentCarrierQueryHandler and
 * ListCarriersQueryHandler can reuse its columns and joins with their own filters. Because the
 * modem is a LEFT JOIN, a configuration without a modem row still yields a carrier, with a null
 * hostname and port 0.
 */
using IxdeTec.Ship.Application.Dtos.Carrier;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Carrier.Queries;

/// <summary>One carrier configuration by its id.</summary>
public class GetCarrierQuery : IRequest<CarrierDto>
{
    /// <summary>
    /// Matched against CVC_CARRIERVESSELID, the configuration id, not the carrier id that the
    /// result returns as CarrierId.
    /// </summary>
    public long Id { get; set; }
}

public class GetCarrierQueryHandler : BaseHandler, IRequestHandler<GetCarrierQuery, CarrierDto>
{
    /// <summary>
    /// A carrier configuration with its equipment, carrier and ship modem. Id is the configuration
    /// (CVC) id; the LCR services are 1, 2, 4 and 5 with a priority set (as HasLcrQuery counts them);
    /// Hostname and Port are the secure pair when TLS is on, as EditCarrierCommand writes them.
    /// </summary>
    internal const string CarrierSql = @"SELECT cvc.CVC_CARRIERVESSELID Id,
                               cvc.CVC_DESCRIPTION Description,
                               veq.VEQ_DESCRIPTION Equipment,
                               cat.CAT_CARRIERNAME Carrier,
                               cat.CAT_CARRIERID CarrierId,
                               NVL(cvc.CVC_ROWSTATUS, 0) Status,
                               NVL(cvc.CVC_PRIORITY, 0) CarrierPriority,
                               cvc.CVC_PRIORITY Priority,
                               CASE WHEN cvc.CVC_SERVICE IN (1,2,4,5) AND cvc.CVC_PRIORITY IS NOT NULL THEN 1 ELSE 0 END PartOfLcr,
                               NVL(cvc.CVC_SECUREACTIVATED, 0) TlsEnabled,
                               CASE WHEN cvc.CVC_SECUREACTIVATED = 1 THEN mdv.MDV_IPHOSTNAMESECURE ELSE mdv.MDV_IPHOSTNAME END Hostname,
                               NVL(CASE WHEN cvc.CVC_SECUREACTIVATED = 1 THEN mdv.MDV_IPPORTSECURE ELSE mdv.MDV_IPPORT END, 0) Port,
                               veq.VEQ_GATEWAYIP GatewayIp,
                               veq.VEQ_EQUIPMENTIP EquipmentIp,
                               NVL(cvc.CVC_SERVICE, 0) ServiceType,
                               NVL(cvc.CVC_WEB4SEALOWPRIBW, 0) ThrottleLowKbps,
                               NVL(cvc.CVC_WEB4SEAMEDIUMPRIBW, 0) ThrottleMediumKbps,
                               NVL(cvc.CVC_WEB4SEAHIGHPRIBW, 0) ThrottleHighKbps
                        FROM DV_CARRIERVESSELCONF cvc
                        JOIN DV_VESSELEQUIPMENT veq ON veq.VEQ_VESSELEQUIPMENTID = cvc.VEQ_VESSELEQUIPMENTID
                        JOIN DV_CARRIER cat ON cat.CAT_CARRIERID = veq.CAT_CARRIERID
                        LEFT JOIN DV_MODEMVESSEL mdv ON mdv.MDV_MODEMVESSELID = veq.MDV_MODEMVESSELID";

    public GetCarrierQueryHandler(DbConnection dbConnection) : base(dbConnection)
    { }

    /// <summary>
    /// Gives null when no configuration has this id, as GetCurrentCarrierQueryHandler's null checks
    /// on the same SQL rely on.
    /// </summary>
    public Task<CarrierDto> Handle(GetCarrierQuery query, CancellationToken cancellationToken)
    {
        // The leading space keeps the clause apart from the last join, and query.Id binds to :Id.
        // The equipment and carrier joins are inner joins, so a configuration missing either row
        // is not found.
        return _dbConnection.QueryFirstOrDefaultAsync<CarrierDto>(
            CarrierSql + " WHERE cvc.CVC_CARRIERVESSELID = :Id", new { query.Id });
    }
}
