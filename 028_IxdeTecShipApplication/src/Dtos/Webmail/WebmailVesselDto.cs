/*
 * Describes a vessel's name, installed version and mail ports; each port is nullable, so an unset
 * port stays null rather than zero.
 */
namespace IxdeTec.Ship.Application.Dtos.Webmail;

public class WebmailVesselDto
{
    public long Id { get; set; }
    public string Name { get; set; }
    public string InstalledVersion { get; set; }
    public int? ImapPort { get; set; }
    public int? SmtpPort { get; set; }
    public int? LdapPort { get; set; }
    public bool SmtpAuthenticationSupport { get; set; }
}
