/*
 * Init-only SMTP relay settings: an enabled flag, a host and two ports.
 */
namespace IxdeTec.Ship.Worker.Service.Entities.Mail;

public record SmtpRelaySettings
{
    public bool Enabled { get; init; }
    public string Host { get; init; }
    public int ForwardPort { get; init; }
    public int ShipSmtpPort { get; init; }
}
