/*
 * Describes a webmail user: identity, display options, an optional vessel id and permissions.
 */
namespace IxdeTec.Ship.Application.Dtos.Webmail;

public class WebmailUserDto
{
    public long Id { get; set; }
    public string Username { get; set; }
    public string DisplayName { get; set; }
    public bool StationaryUser { get; set; }
    public long? VesselId { get; set; }
    public bool HtmlMail { get; set; }
    public bool Hired { get; set; }
    /// <summary>
    /// Starts as a fresh instance, so it is never null unless a caller assigns null.
    /// </summary>
    public WebmailPermissionsDto Permissions { get; set; } = new();
}
