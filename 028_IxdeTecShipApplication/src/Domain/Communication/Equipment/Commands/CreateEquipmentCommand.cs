/*
 * Creates one piece of communication equipment for the vessel by inserting three linked rows in
 * turn: a modem record, an equipment record that points to that modem, and a carrier configuration
 * that points to the equipment. Handle drives the chain and stops at the first step that yields no
 * id, returning a BadRequest failure that names that step. On success it returns the id of the
 * configuration row. Each insert builds its parameters from the same request DTO, adds the ids
 * produced earlier, and goes through ExecSqlWithReturnParam, which reads the new key back from an
 * Oracle RETURNING ... INTO output parameter.
 */
using IxdeTec.Ship.Application.Dtos.Communication.Equipment;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data;
using System.Net;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Communication.Equipment.Commands;

/// <summary>
/// MediatR request whose reply pairs the created configuration id with an ErrorResult; EquipmentDto
/// must be set before sending, because every insert reads its column values from it.
/// </summary>
public class CreateEquipmentCommand : IRequest<(long CarrierVesselId, ErrorResult Error)>
{
    public CreateEquipmentDto EquipmentDto { get; set; } = null!;
}

public class CreateEquipmentHandler : EquipmentHandler, IRequestHandler<CreateEquipmentCommand, (long CarrierVesselId, ErrorResult Error)>
{
    public CreateEquipmentHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    /// <summary>
    /// Order matters: the equipment row needs the modem row's id and the configuration row needs
    /// the equipment row's id, so each step runs only after the previous one has returned a value.
    /// </summary>
    public async Task<(long CarrierVesselId, ErrorResult Error)> Handle(CreateEquipmentCommand command, CancellationToken cancellationToken)
    {
        // The vessel id comes from the inherited GetVesselId and is used both as a column value
        // and as the prefix of every new key.
        var vesselId = await GetVesselId();
        var modemVesselId = await CreateModemVessel(vesselId, command.EquipmentDto);
        if (!modemVesselId.HasValue)
        {
            return ErrorResult.Failure<long>(HttpStatusCode.BadRequest, "Could not create communication equipment, failed at creating vessel modem");
        }

        var equipmentId = await CreateVesselEquipment(vesselId, modemVesselId.Value, command.EquipmentDto);
        if (!equipmentId.HasValue)
        {
            return ErrorResult.Failure<long>(HttpStatusCode.BadRequest, "Could not create communication equipment, failed at creating vessel equipment");
        }

        var carrierId = await CreateCarrierVesselConfig(vesselId, equipmentId.Value, command.EquipmentDto);
        if (!carrierId.HasValue)
        {
            return ErrorResult.Failure<long>(HttpStatusCode.BadRequest, "Could not create communication equipment, failed at creating carrier configuration");
        }

        // The reply carries the CVC_CARRIERVESSELID of the new configuration row, which is the
        // ConfigurationId that the equipment queries return and filter on.
        return ErrorResult.Success(carrierId.Value);
    }

    /// <summary>
    /// Adds an Int64 output parameter named outputId to the caller's parameter set, so the set is
    /// changed in place and still holds outputId afterwards. Any result other than exactly one
    /// affected row gives null; otherwise the method returns the value the statement wrote into
    /// outputId.
    /// </summary>
    private async Task<long?> ExecSqlWithReturnParam(string sql, DynamicParameters param)
    {
        param.Add("outputId", dbType: DbType.Int64, direction: ParameterDirection.Output);
        var affectedRows = await _dbConnection.ExecuteAsync(sql, param);
        if (affectedRows != 1) return null;

        return param.Get<long>("outputId");
    }

    /// <summary>
    /// Inserts the modem row, then passes the same parameters, now extended with the new id, to the
    /// inherited EditModemVessel. The id is returned only when both the insert and that call
    /// succeed; in every other case the result is null.
    /// </summary>
    private async Task<long?> CreateModemVessel(long vesselId, CreateEquipmentDto equipmentDto)
    {
        // Keys are built as VesselId times one billion plus the next sequence value, so vessel 7
        // with sequence value 42 gives the key 7000000042; the sequence part must stay below one
        // billion to keep the vessel prefix intact. The DTO must expose a property for every bind
        // name that is not added below.
        var sql = @"INSERT INTO DV_MODEMVESSEL (
                            MDV_MODEMVESSELID,
                            MCF_MODEMID, MDV_IPHOSTNAME, MDV_IPPORT,
                            MDV_IPHOSTNAMESECURE, MDV_IPPORTSECURE, MDV_INITSTRING1,
                            MDV_INITSTRING2, MDV_INITSTRING3, MDV_INITSTRING4,
                            MDV_INITSTRING5, MDV_INITSTRING6, MDV_MANUFACTURER,
                            MDV_MODEL, MDV_DBSIGNALRULE, MDV_PROVIDERFORMAT,
                            MDV_CHECKPIN, MDV_LOADPIN, MDV_PREINITATCMDS,
                            MDV_FLEETENDLINEF, MDV_FLEETNEWLINE, MDV_COMMANDTIMEOUT,
                            MDV_WAITFORUSR, MDV_WAITFORCARRIER, MDV_NOCARRIERISOK,
                            MDV_TOGGLEDTR, MDV_OPENCOMDELAY, MDV_INITSILENCETMO,
                            MDV_CONNECTDELAY, MDV_CLOSECOMDELAY, MDV_MINIMUMSIGNAL,
                            MDV_PACKETSIZEDPLX, MDV_SLIDINGWINDOWDPLX, MDV_CONNECTIONRETRIES,
                            MDV_PAUSEBETWEENRETRIES, MDV_FBBDEFINESERVICE, MDV_FBBDEFINESERVICEOK,
                            MDV_FBBSERVICEOPEN, MDV_FBBSERVICEOPENOK, MDV_FBBCONNECTSERVICE,
                            MDV_FBBCONNECTSERVICEOK, MDV_FBBCLOSESERVICE, MDV_FBBCLOSESERVICEOK,
                            MDV_FBBSERVICECLOSED, MDV_FBBSERVICECLOSEDOK, MDV_IGNOREATCOMMANDS,
                            MDV_EXTINITSTRING1, MDV_EXTINITSTRING2, MDV_EXTINITSTRING3,
                            MDV_EXTINITSTRING4, MDV_EXTINITSTRING5, MDV_EXTINITSTRING6)
                        VALUES (
                            (:VesselId * 1000000000) + DV_MODEMVESSEL_SEQ.NEXTVAL,
                            :ModemId, :IpHost, :IpPort,
                            :IpHostSecure, :IpPortSecure, :InitString1,
                            :InitString2, :InitString3, :InitString4,
                            :InitString5, :InitString6, :Manufacturer,
                            :Model, :DbSignalRule, :ProviderFormat,
                            :CheckPin, :LoadPin, :PreInitAtCmds,
                            :FleetEndLineF, :FleetNewLine, :CommandTimeout,
                            :WaitForUser, :WaitForCarrier, :NoCarrierIsOk,
                            :ToggleDtr, :OpenComDelay, :InitSilenceTmo,
                            :ConnectDelay, :CloseComDelay, :MinimumSignal,
                            :PacketSizeDplx, :SlidingWindowDplx, :ConnectionRetries,
                            :PauseBetweenRetries, :FbbDefineService, :FbbDefineServiceOk,
                            :FbbServiceOpen, :FbbServiceOpenOk, :FbbConnectService,
                            :FbbConnectServiceOk, :FbbCloseService, :FbbCloseServiceOk,
                            :FbbServiceClosed, :FbbServiceClosedOk, :IgnoreAtCommands,
                            :ExtInitString1, :ExtInitString2, :ExtInitString3,
                            :ExtInitString4, :ExtInitString5, :ExtInitString6)
                        RETURNING MDV_MODEMVESSELID INTO :outputId";

        // The DTO serves as a parameter template and supplies most bind values; the lines below
        // add the vessel id and integer forms of three boolean settings, so those columns receive
        // 1 for true and 0 for false.
        var param = new DynamicParameters(equipmentDto);
        param.Add("vesselId", vesselId);
        // Conversion of boolean values to integer
        param.Add("NoCarrierIsOk", Convert.ToInt32(equipmentDto.NoCarrierIsOk));
        param.Add("ToggleDtr", Convert.ToInt32(equipmentDto.ToggleDtr));
        param.Add("IgnoreAtCommands", Convert.ToInt32(equipmentDto.IgnoreAtCommands));

        var id = await ExecSqlWithReturnParam(sql, param);
        if (!id.HasValue) return null;

        // ModemVesselId can be added only now, because the key exists only after the insert has
        // run.
        param.Add("ModemVesselId", id);
        return (await EditModemVessel(param) ? id : null);
    }

    /// <summary>
    /// Inserts the equipment row linking the vessel, the carrier id taken from the DTO, and the
    /// modem row created just before; its key follows the same vessel-prefixed scheme. The helper's
    /// task is returned directly, so null means the insert did not affect exactly one row.
    /// </summary>
    private Task<long?> CreateVesselEquipment(long vesselId, long modemVesselId, CreateEquipmentDto equipmentDto)
    {
        var sql = @"INSERT INTO DV_VESSELEQUIPMENT (
                            VEQ_VESSELEQUIPMENTID,
                            VES_VESSELID,
                            CAT_CARRIERID,
                            MDV_MODEMVESSELID,
                            VEQ_DESCRIPTION,
                            VEQ_GATEWAYIP,
                            VEQ_EQUIPMENTIP,
                            VEQ_COMTIMEOUT)
                        VALUES (
                            (:VesselId * 1000000000) + DV_VESSELEQUIPMENT_SEQ.NEXTVAL,
                            :VesselId,
                            :CarrierId,
                            :ModemVesselId,
                            :Description,
                            :GatewayIp,
                            :EquipmentIp,
                            :ComTimeout)
                        RETURNING VEQ_VESSELEQUIPMENTID INTO :outputId";

        var param = new DynamicParameters(equipmentDto);
        param.Add("VesselId", vesselId);
        param.Add("ModemVesselId", modemVesselId);
        
        return ExecSqlWithReturnParam(sql, param);
    }

    /// <summary>
    /// Inserts the configuration row for the new equipment and returns its key, or null when the
    /// insert does not affect exactly one row.
    /// </summary>
    private Task<long?> CreateCarrierVesselConfig(long vesselId, long equipmentId, CreateEquipmentDto equipmentDto)
    {
        var sql = @"INSERT INTO DV_CARRIERVESSELCONF (
                            CVC_CARRIERVESSELID,
                            CVC_SERVICE,
                            VEQ_VESSELEQUIPMENTID,
                            CVC_PRIORITY,
                            CVC_SKIP,
                            CVC_ROWSTATUS,
                            CVC_SCHEDULINGALLOWED,
                            CVC_SECUREACTIVATED,
                            CVC_ENABLEPING,
                            CVC_CHANGESTDGTW,
                            CVC_IPRASPROFILE,
                            CVC_ASYNCRAS,
                            CVC_ALWAYSCLOSEFBB,
                            CVC_DESCRIPTION)
                        VALUES (
                            (:VesselId * 1000000000) + DV_CARRIERVESSELCONF_SEQ.NEXTVAL,
                            :CvcService,
                            :EquipmentId,
                            :Priority,
                            :Skip,
                            :Disabled,
                            :SchedulingAllowed,
                            :SecureActivated,
                            :EnablePing,
                            :ChangeStandardGateway,
                            :IpRasProfile,
                            :AsyncRas,
                            :AlwaysCloseFbb,
                            :Description)
                        RETURNING CVC_CARRIERVESSELID INTO :outputId";

        var param = new DynamicParameters(equipmentDto);
        param.Add("VesselId", vesselId);
        // CVC_SERVICE is not taken from the DTO; every configuration created here gets the value
        // 2.
        param.Add("CvcService", 2);
        param.Add("EquipmentId", equipmentId);
        // Conversion of boolean values to integer
        param.Add("Disabled", Convert.ToInt32(equipmentDto.Disabled));
        param.Add("SchedulingAllowed", Convert.ToInt32(equipmentDto.SchedulingAllowed));
        param.Add("SecureActivated", Convert.ToInt32(equipmentDto.SecureActivated));
        param.Add("EnablePing", Convert.ToInt32(equipmentDto.EnablePing));
        param.Add("ChangeStandardGateway", Convert.ToInt32(equipmentDto.ChangeStandardGateway));
        param.Add("AsyncRas", Convert.ToInt32(equipmentDto.AsyncRas));
        param.Add("AlwaysCloseFbb", Convert.ToInt32(equipmentDto.AlwaysCloseFbb));

        return ExecSqlWithReturnParam(sql, param);
    }
}
