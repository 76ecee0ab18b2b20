/*
 * Pairs a table name with the name of its key column. Each known table also gets a subclass with
 * no parameters that fixes both names, so a caller can pass, for example, new UserTable() as
 * IdExistsInTableQuery.TableInfo without spelling out any identifiers.
 */
namespace IxdeTec.Ship.Application.Domain.Shared;

/// <summary>
/// Both names can be changed after construction. The existence query inserts them into its SQL as
/// plain text, so each must be an exact table or column identifier.
/// </summary>
public class TablePrimaryKeyPairing(string table, string column)
{
    public string TableName { get; set; } = table;
    public string ColumnName { get; set; } = column;
}

#region Table references
/// <summary>
/// Each subclass only passes a fixed table name and column name to the base constructor, so adding
/// a table means adding one line like this.
/// </summary>
public class CarrierTable() : TablePrimaryKeyPairing("DV_CARRIER", "CAT_CARRIERID")
{ }
public class CarrierVesselConfigTable() : TablePrimaryKeyPairing("DV_CARRIERVESSELCONF", "CVC_CARRIERVESSELID")
{ }
public class UserTable() : TablePrimaryKeyPairing("DV_USER", "USR_USERID")
{ }
public class UserGroupTable() : TablePrimaryKeyPairing("DV_USERGROUP", "USG_USERGROUPID")
{ }
public class ServiceTable() : TablePrimaryKeyPairing("DV_SERVICE", "SER_SERVICEID")
{ }
public class ShoreProxyTable() : TablePrimaryKeyPairing("DV_SHOREPROXY", "SPX_SHOREPROXYID")
{ }
public class VesselUsgTable() : TablePrimaryKeyPairing("DV_VESSELUSG", "VUG_VESSELUSGID")
{ }
public class Web4SeaRuleTable() : TablePrimaryKeyPairing("DV_WEB4SEARULE", "WSR_RULEID")
{ }
public class Web4SeaConfigTable() : TablePrimaryKeyPairing("DV_WEB4SEACONFIG", "W4S_CONFIGID")
{ }
public class Web4SeaFilterTable() : TablePrimaryKeyPairing("DV_W4SFILTERPOLICY", "WFP_FILTERPOLICYID")
{ }
public class ImapFolderTable() : TablePrimaryKeyPairing("DV_IMAPFOLDER", "IMF_IMAPFOLDERID")
{ }
public class ModemConfigTable() : TablePrimaryKeyPairing("DV_MODEMCONFIG", "MCF_MODEMID")
{ }
public class ModemVesselTable() : TablePrimaryKeyPairing("DV_MODEMVESSEL", "MDV_MODEMVESSELID")
{ }
public class ImapFolderAccessTable() : TablePrimaryKeyPairing("DV_IMAPFOLDERACCESS", "IFA_IMAPFOLDERACCESSID")
{ }
public class HireTable() : TablePrimaryKeyPairing("DV_HIRE", "HIR_HIREID")
{ }
public class PreHireTable() : TablePrimaryKeyPairing("DV_PREHIRE", "PHI_PREHIREID")
{ }
/// <summary>
/// Only the string arguments decide which table is queried. Several class names here and below
/// differ from their tables: "from ship" maps to the OUT table, "to ship" maps to the IN table, and
/// the DHCP, firewall and route classes point at differently named tables.
/// </summary>
public class FileTransferFromShipTable() : TablePrimaryKeyPairing("DV_THIRDPARTYOUT", "TPO_THIRDPARTYOUTID")
{ }
public class FileTransferToShipTable() : TablePrimaryKeyPairing("DV_THIRDPARTYIN", "TPI_THIRDPARTYINID")
{ }
public class OutboundMailTable() : TablePrimaryKeyPairing("DV_OUTBOUNDMAIL", "OBM_OUTBOUNDMAILID")
{ }
public class DhcpServerSettingTable() : TablePrimaryKeyPairing("DV_DHCPRANGE", "DHR_DHCPRANGEID")
{ }
public class FireWallTable() : TablePrimaryKeyPairing("DV_ONLINEACCESSRIGHT", "OLA_ONLINEACCESSRIGHTID")
{ }
public class RouteTable() : TablePrimaryKeyPairing("DV_DUACORETUNNEL", "DCT_DUACORETUNNELID")
{ }
public class ResetPasswordTable() : TablePrimaryKeyPairing("DV_RESETPASSWORD", "RSP_RESETPASSWORDID")
{ }
public class EquipmentTable() : TablePrimaryKeyPairing("DV_VESSELEQUIPMENT", "VEQ_VESSELEQUIPMENTID")
{ }
#endregion
