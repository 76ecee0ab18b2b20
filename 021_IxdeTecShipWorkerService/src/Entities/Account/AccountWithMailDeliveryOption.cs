/*
 * Extends the account record with aliases and a set of mail delivery and access flags, all
 * required at creation except the aliases.
 */
namespace IxdeTec.Ship.Worker.Service.Entities.Account;

public record AccountWithMailDeliveryOption : AccountEntity
{
    public List<string> Aliases { get; set; } = [];
    public required bool Pop3Enabled { get; init; }
    public required bool ImapEnabled { get; init; }
    public required bool SmtpRelayEnabled { get; init; }
    public required bool UsePublicImap { get; init; }
    public required bool IgnorePublicImap { get; init; }
    public required bool IsShipUser { get; init; }
}
