/*
 * Returns each carrier configuration row whose row status is below 2, joined with its equipment,
 * carrier, modem and modem type into one EquipmentDto; nothing from the query object is used as a
 * filter.
 */
using IxdeTec.Ship.Application.Dtos.Communication.Equipment;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Communication.Equipment.Queries;

public class GetEquipmentHandler: BaseHandler, IRequestHandler<GetEquipmentQuery, IEnumerable<EquipmentDto>>
{
    public GetEquipmentHandler(DbConnection dbConnection) : base(dbConnection)
    { }

    public Task<IEnumerable<EquipmentDto>> Handle(GetEquipmentQuery query, CancellationToken cancellationToken)
    {
        // Inner joins drop any configuration whose equipment, carrier, modem or modem config row
        // is missing, and NVL counts a null CVC_ROWSTATUS as 0, so such rows are kept. The
        // equipment's own row status is not filtered and is only returned as EquipmentRowStatus.
        var checkSql = @"SELECT dcc.CVC_CARRIERVESSELID ConfigurationId,
                               dv.VEQ_VESSELEQUIPMENTID EquipmentId,
                               dv.VEQ_EQUIPMENTIP EquipmentIp,
                               dc.CAT_CARRIERNAME CarrierName,
                               dv.VEQ_DESCRIPTION Description,
                               dmc.MCF_MODEMTYPE ModemType,
                               dv.VEQ_GATEWAYIP GatewayIp,
                               dmv.MDV_IPHOSTNAME IpHost,
                               dmv.MDV_IPHOSTNAMESECURE IpHostSecure,
                               dmv.MDV_IPPORT IpPort,
                               dmv.MDV_IPPORTSECURE IpPortSecure,
                               dcc.CVC_PRIORITY Priority,
                               dv.VEQ_COMTIMEOUT Timeout,
                               dcc.CVC_SKIP Skip,
                               dcc.CVC_SCHEDULINGALLOWED SchedulingAllowed,
                               dcc.CVC_SECUREACTIVATED SecureActivated,
                               dcc.CVC_ROWSTATUS Disabled,
                               dv.VEQ_ROWSTATUS EquipmentRowStatus
                        FROM DV_CARRIERVESSELCONF dcc
                        JOIN DV_VESSELEQUIPMENT dv ON dv.VEQ_VESSELEQUIPMENTID = dcc.VEQ_VESSELEQUIPMENTID
                        JOIN DV_CARRIER dc ON dc.CAT_CARRIERID = dv.CAT_CARRIERID
                        JOIN DV_MODEMVESSEL dmv ON dmv.MDV_MODEMVESSELID = dv.MDV_MODEMVESSELID
                        JOIN DV_MODEMCONFIG dmc ON dmc.MCF_MODEMID = dmv.MCF_MODEMID
                        WHERE NVL(dcc.CVC_ROWSTATUS, 0) < 2";
        // Dapper maps each column alias onto the DTO property of the same name, so renaming an
        // alias breaks that mapping.
        return _dbConnection.QueryAsync<EquipmentDto>(checkSql);
    }
}
