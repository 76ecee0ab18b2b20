/*
 * Updates one modem configuration row in DV_MODEMVESSEL from a parameter bag the caller builds.
 * The handler uses the database connection passed to the base class through its constructor. It
 * reports success only when the update touched exactly one row.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Communication.Equipment;

public class EquipmentHandler : BaseHandler
{
    public EquipmentHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    /// <summary>
    /// The parameter bag must supply every colon-prefixed bind name in the statement. ModemVesselId
    /// is used only in the WHERE clause to pick the row, and every other name overwrites one
    /// column.
    /// </summary>
    public async Task<bool> EditModemVessel(DynamicParameters param)
    {
        var sql = @"UPDATE DV_MODEMVESSEL
                        SET MCF_MODEMID = :ModemId, MDV_IPHOSTNAME = :IpHost, MDV_IPPORT = :IpPort,
                            MDV_IPHOSTNAMESECURE = :IpHostSecure, MDV_IPPORTSECURE = :IpPortSecure, MDV_INITSTRING1 = :InitString1,
                            MDV_INITSTRING2 = :InitString2, MDV_INITSTRING3 = :InitString3, MDV_INITSTRING4 = :InitString4,
                            MDV_INITSTRING5 = :InitString5, MDV_INITSTRING6 = :InitString6, MDV_MANUFACTURER = :Manufacturer,
                            MDV_MODEL = :Model, MDV_DBSIGNALRULE = :DbSignalRule, MDV_PROVIDERFORMAT = :ProviderFormat,
                            MDV_CHECKPIN = :CheckPin, MDV_LOADPIN = :LoadPin, MDV_PREINITATCMDS = :PreInitAtCmds,
                            MDV_FLEETENDLINEF = :FleetEndLineF, MDV_FLEETNEWLINE = :FleetNewLine, MDV_COMMANDTIMEOUT = :CommandTimeout,
                            MDV_WAITFORUSR = :WaitForUser, MDV_WAITFORCARRIER = :WaitForCarrier, MDV_NOCARRIERISOK = :NoCarrierIsOk,
                            MDV_TOGGLEDTR = :ToggleDtr, MDV_OPENCOMDELAY = :OpenComDelay, MDV_INITSILENCETMO = :InitSilenceTmo,
                            MDV_CONNECTDELAY = :ConnectDelay, MDV_CLOSECOMDELAY = :CloseComDelay, MDV_MINIMUMSIGNAL = :MinimumSignal,
                            MDV_PACKETSIZEDPLX = :PacketSizeDplx, MDV_SLIDINGWINDOWDPLX = :SlidingWindowDplx, MDV_CONNECTIONRETRIES = :ConnectionRetries,
                            MDV_PAUSEBETWEENRETRIES = :PauseBetweenRetries, MDV_FBBDEFINESERVICE = :FbbDefineService, MDV_FBBDEFINESERVICEOK = :FbbDefineServiceOk,
                            MDV_FBBSERVICEOPEN = :FbbServiceOpen, MDV_FBBSERVICEOPENOK = :FbbServiceOpenOk, MDV_FBBCONNECTSERVICE = :FbbConnectService,
                            MDV_FBBCONNECTSERVICEOK = :FbbConnectServiceOk, MDV_FBBCLOSESERVICE = :FbbCloseService, MDV_FBBCLOSESERVICEOK = :FbbCloseServiceOk,
                            MDV_FBBSERVICECLOSED = :FbbServiceClosed, MDV_FBBSERVICECLOSEDOK = :FbbServiceClosedOk, MDV_IGNOREATCOMMANDS = :IgnoreAtCommands,
                            MDV_EXTINITSTRING1 = :ExtInitString1, MDV_EXTINITSTRING2 = :ExtInitString2, MDV_EXTINITSTRING3 = :ExtInitString3,
                            MDV_EXTINITSTRING4 = :ExtInitString4, MDV_EXTINITSTRING5 = :ExtInitString5, MDV_EXTINITSTRING6 = :ExtInitString6
                        WHERE MDV_MODEMVESSELID = :ModemVesselId";

        // ExecuteAsync returns the number of affected rows. An id that matches no row gives 0, so
        // the method returns false, and a count above one also gives false.
        return await _dbConnection.ExecuteAsync(sql, param) == 1;
    }
}
