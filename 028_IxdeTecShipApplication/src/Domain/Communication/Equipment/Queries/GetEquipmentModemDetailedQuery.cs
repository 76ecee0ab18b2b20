/*
 * Loads the full settings of one carrier configuration: the configuration row together with its
 * equipment, modem, modem type, carrier and vessel, flattened into one EquipmentDetailedDto. The
 * request's ConfigurationId is bound straight into the query. A configuration that is missing,
 * deleted or not fully linked yields null instead of an error. The selected modem columns mirror
 * those written by the create command, so a field added there needs a matching alias here to be
 * read back.
 */
using IxdeTec.Ship.Application.Dtos.Communication.Equipment;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Communication.Equipment.Queries;

/// <summary>
/// Request holding the CVC_CARRIERVESSELID of the configuration to load; the reply is null when no
/// row matches.
/// </summary>
public class GetEquipmentDetailedQuery : IRequest<EquipmentDetailedDto?>
{
    public long ConfigurationId { get; set; }
}

/// <summary>
/// Handler for that request; it reads through the DbConnection handed to BaseHandler and writes
/// nothing.
/// </summary>
public class GetComEquipDetailHandler : BaseHandler, IRequestHandler<GetEquipmentDetailedQuery, EquipmentDetailedDto?>
{
    public GetComEquipDetailHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public Task<EquipmentDetailedDto?> Handle(GetEquipmentDetailedQuery query, CancellationToken cancellationToken)
    {
        // Rows are kept only while both the configuration and its equipment have a row status
        // below 2, with null counted as 0 through NVL, so a configuration stored with
        // CVC_ROWSTATUS 1 is still returned. Every join is inner, so a link missing from any
        // joined table, including the vessel row that only supplies ShipId, also removes the row.
        // The carrier is reached through the modem config's CAT_CARRIERID rather than the
        // equipment row's, so CarrierId and CarrierName describe the modem type's carrier.
        var sql = @"SELECT
                            cvc.cvc_carriervesselid as ConfigurationId,
                            cvc.cvc_priority as Priority,
                            cvc.cvc_skip as Skip,
                            cvc.cvc_rowstatus as Disabled,
                            cvc.cvc_schedulingallowed as SchedulingAllowed,
                            cvc.cvc_secureactivated as SecureActivated,
                            cvc.cvc_enableping as EnablePing,
                            cvc.cvc_changestdgtw as ChangeStandardGateway,
                            cvc.cvc_iprasprofile as IpRasProfile,
                            cvc.cvc_asyncras as AsyncRas,
                            cvc.cvc_alwaysclosefbb as AlwaysCloseFbb,
                            ves.ves_vesselid as ShipId,
                            veq.veq_vesselequipmentid as EquipmentId,
                            veq.veq_description as Description,
                            veq.veq_gatewayip as GatewayIp,
                            veq.veq_equipmentip as EquipmentIp,
                            veq.veq_comtimeout as ComTimeout,
                            cat.cat_carrierid as CarrierId,
                            cat.cat_carriername as CarrierName,
                            mcf.mcf_modemid as ModemId,
                            mcf.mcf_modemtype as ModemType,
                            mdv.mdv_modemvesselid as ModemVesselId,
                            mdv.mdv_iphostname as IpHost,
                            mdv.mdv_ipport as IpPort,
                            mdv.mdv_iphostnamesecure as IpHostSecure,
                            mdv.mdv_ipportsecure as IpPortSecure,
                            mdv.mdv_initstring1 as InitString1,
                            mdv.mdv_initstring2 as InitString2,
                            mdv.mdv_initstring3 as InitString3,
                            mdv.mdv_initstring4 as InitString4,
                            mdv.mdv_initstring5 as InitString5,
                            mdv.mdv_initstring6 as InitString6,
                            mdv.mdv_manufacturer as Manufacturer,
                            mdv.mdv_model as Model,
                            mdv.mdv_dbsignalrule as DbSignalRule,
                            mdv.mdv_providerformat as ProviderFormat,
                            mdv.mdv_checkpin as CheckPin,
                            mdv.mdv_loadpin as LoadPin,
                            mdv.mdv_preinitatcmds as PreInitAtcmds,
                            mdv.mdv_fleetendlinef as FleetEndLineF,
                            mdv.mdv_fleetnewline as FleetNewLine,
                            mdv.mdv_commandtimeout as CommandTimeout,
                            mdv.mdv_waitforusr as WaitForUser,
                            mdv.mdv_waitforcarrier as WaitForCarrier,
                            mdv.mdv_nocarrierisok as NoCarrierIsOk,
                            mdv.mdv_toggledtr as ToggleDtr,
                            mdv.mdv_opencomdelay as OpenComDelay,
                            mdv.mdv_initsilencetmo as InitSilenceTmo,
                            mdv.mdv_connectdelay as ConnectDelay,
                            mdv.mdv_closecomdelay as CloseComDelay,
                            mdv.mdv_minimumsignal as MinimumSignal,
                            mdv.mdv_packetsizedplx as PacketSizeDplx,
                            mdv.mdv_slidingwindowdplx as SlidingWindowDplx,
                            mdv.mdv_connectionretries as ConnectionRetries,
                            mdv.mdv_pausebetweenretries as PauseBetweenRetries,
                            mdv.mdv_fbbdefineservice as FbbDefineService,
                            mdv.mdv_fbbdefineserviceok as FbbDefineServiceOk,
                            mdv.mdv_fbbserviceopen as FbbServiceOpen,
                            mdv.mdv_fbbserviceopenok as FbbServiceOpenOk,
                            mdv.mdv_fbbconnectservice as FbbConnectService,
                            mdv.mdv_fbbconnectserviceok as FbbConnectServiceOk,
                            mdv.mdv_fbbcloseservice as FbbCloseService,
                            mdv.mdv_fbbcloseserviceok as FbbCloseServiceOk,
                            mdv.mdv_fbbserviceclosed as FbbServiceClosed,
                            mdv.mdv_fbbserviceclosedok as FbbServiceClosedOk,
                            mdv.mdv_ignoreatcommands as IgnoreAtCommands,
                            mdv.mdv_extinitstring1 as ExtInitString1,
                            mdv.mdv_extinitstring2 as ExtInitString2,
                            mdv.mdv_extinitstring3 as ExtInitString3,
                            mdv.mdv_extinitstring4 as ExtInitString4,
                            mdv.mdv_extinitstring5 as ExtInitString5,
                            mdv.mdv_extinitstring6 as ExtInitString6
                        FROM dv_carriervesselconf cvc
                        JOIN dv_vesselequipment veq ON cvc.veq_vesselequipmentid = veq.veq_vesselequipmentid
                        JOIN dv_modemvessel mdv ON veq.mdv_modemvesselid = mdv.mdv_modemvesselid
                        JOIN dv_modemconfig mcf ON mdv.mcf_modemid = mcf.mcf_modemid
                        JOIN dv_carrier cat ON mcf.cat_carrierid = cat.cat_carrierid
                        JOIN dv_vessel ves ON veq.ves_vesselid = ves.ves_vesselid
                        WHERE cvc.cvc_carriervesselid = :ConfigurationId
                            AND NVL(cvc.cvc_rowstatus, 0) < 2
                            AND NVL(veq.veq_rowstatus, 0) < 2";
        // The query object itself is the parameter source, so :ConfigurationId binds to its
        // ConfigurationId property; QueryFirstOrDefaultAsync returns the first matching row, or
        // null when none matches.
        return _dbConnection.QueryFirstOrDefaultAsync<EquipmentDetailedDto>(sql, query);
    }
}
