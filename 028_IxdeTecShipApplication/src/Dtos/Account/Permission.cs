/*
 * Two enums mirror the ship database's permission tables: Permission names each function by its
 * stored function id, and PermissionLevel is the allow type granted for a function. Levels are
 * compared as numbers, as the webmail access check does when it refuses anything below Read.
 */
namespace IxdeTec.Ship.Application.Dtos.Account;

/// <summary>A function of the ship's permission model; the value is DV_FUNCTION.FUN_FUNCTIONID.</summary>
public enum Permission
{
    /// <summary>
    /// Each value is an id stored in the database, so changing a number or reusing one breaks the
    /// match with existing rows.
    /// </summary>
    NetworkControl = 1,
    CommunicationEquipment = 2,
    HttpProxy = 3,
    FullOperations = 4,
    System = 5,
    Hire = 6,
    ProbeTransportationData = 7,
    ManualConnect = 8,
    UsersQuota = 9,
    UsersGateways = 10,
    HireSingleSignOn = 11,
    ApproveOutboundMail = 12,
    ViewInboundMail = 13,
    Users = 14,
    ManageShipApi = 15,
    MailManage = 16,
    Gateways = 17,
    ConnectionManagement = 18,
    RoleAppPasswords = 19,
    GatewayManagement = 20,
    AccountGroupManagement = 21,
    WebmailShipAddressbook = 22,
    WebMailCompanyAddressbook = 23,
    WebMail = 24,
    UseHub = 25,
    ManageOutboundMail = 26,
    AccountGroupView = 27,
    ViewOutboundMail = 28,
    UsersQuotaTopUp = 29,
    Settings = 30,
    RoutingManagement = 31,
    OwnQuota = 32,
    AccountGroupAssigned = 33,
    AccountEdit = 34
}

/// <summary>DV_PERMISSIONFUNCTION.PEF_ALLOWTYPE; a higher value includes the lower ones.</summary>
public enum PermissionLevel
{
    None = 0,
    Read = 1,
    Write = 2,
    /// <summary>
    /// ReadWrite is 3, Read (1) plus Write (2), so a check of "below Read" passes Write and
    /// ReadWrite alike.
    /// </summary>
    ReadWrite = 3
}
