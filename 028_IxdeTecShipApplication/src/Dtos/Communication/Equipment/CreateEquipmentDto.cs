/*
 * Carries the settings a caller supplies to create one communication equipment entry: addressing,
 * timing values, modem command strings and on/off flags. EditEquipmentDto inherits every member,
 * and EquipmentDetailedDto inherits from EditEquipmentDto, so a property added here appears in all
 * three shapes. The type only holds data and checks nothing.
 */
namespace IxdeTec.Ship.Application.Dtos.Communication.Equipment;
public class CreateEquipmentDto
{
    /// <summary>
    /// Nullable ints let a numeric setting be left unset, so null stays distinct from 0. The bool
    /// flags below have no such third state and read false when omitted.
    /// </summary>
    public int? Priority { get; set; }
    public int? Skip { get; set; }
    public bool Disabled { get; set; }
    public bool SchedulingAllowed { get; set; }
    public bool SecureActivated { get; set; }
    public bool EnablePing { get; set; }
    public bool ChangeStandardGateway { get; set; }
    public string? IpRasProfile { get; set; }
    public bool AsyncRas { get; set; }
    public bool AlwaysCloseFbb { get; set; }
    public string? Description { get; set; }
    public string? GatewayIp { get; set; }
    public string? EquipmentIp { get; set; }
    public int? ComTimeout { get; set; }
    /// <summary>
    /// CarrierId and ModemId are non-nullable longs, so an omitted value arrives as 0 rather than
    /// null.
    /// </summary>
    public long CarrierId { get; set; }
    public long ModemId { get; set; }
    public string? IpHost { get; set; }
    public int? IpPort { get; set; }
    public string? IpHostSecure { get; set; }
    public int? IpPortSecure { get; set; }
    /// <summary>
    /// The six numbered init strings are separate properties rather than a collection, so a seventh
    /// would need a new member.
    /// </summary>
    public string? InitString1 { get; set; }
    public string? InitString2 { get; set; }
    public string? InitString3 { get; set; }
    public string? InitString4 { get; set; }
    public string? InitString5 { get; set; }
    public string? InitString6 { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? DbSignalRule { get; set; }
    public string? ProviderFormat { get; set; }
    public string? CheckPin { get; set; }
    public string? LoadPin { get; set; }
    public int? PreInitAtCmds { get; set; }
    public string? FleetEndLineF { get; set; }
    public string? FleetNewLine { get; set; }
    public int? CommandTimeout { get; set; }
    public int? WaitForUser { get; set; }
    public int? WaitForCarrier { get; set; }
    public bool NoCarrierIsOk { get; set; }
    public bool ToggleDtr { get; set; }
    public int? OpenComDelay { get; set; }
    public int? InitSilenceTmo { get; set; }
    public int? ConnectDelay { get; set; }
    public int? CloseComDelay { get; set; }
    public int? MinimumSignal { get; set; }
    public int? PacketSizeDplx { get; set; }
    public int? SlidingWindowDplx { get; set; }
    public int? ConnectionRetries { get; set; }
    public int? PauseBetweenRetries { get; set; }
    /// <summary>
    /// The Fbb strings come in pairs, a member and its matching Ok member, so keep each pair
    /// together when adding or renaming.
    /// </summary>
    public string? FbbDefineService { get; set; }
    public string? FbbDefineServiceOk { get; set; }
    public string? FbbServiceOpen { get; set; }
    public string? FbbServiceOpenOk { get; set; }
    public string? FbbConnectService { get; set; }
    public string? FbbConnectServiceOk { get; set; }
    public string? FbbCloseService { get; set; }
    public string? FbbCloseServiceOk { get; set; }
    public string? FbbServiceClosed { get; set; }
    public string? FbbServiceClosedOk { get; set; }
    public bool IgnoreAtCommands { get; set; }
    /// <summary>
    /// ExtInitString1 to ExtInitString6 follow the same numbering as InitString1 to InitString6 and
    /// are also separate properties.
    /// </summary>
    public string? ExtInitString1 { get; set; }
    public string? ExtInitString2 { get; set; }
    public string? ExtInitString3 { get; set; }
    public string? ExtInitString4 { get; set; }
    public string? ExtInitString5 { get; set; }
    public string? ExtInitString6 { get; set; }
}
