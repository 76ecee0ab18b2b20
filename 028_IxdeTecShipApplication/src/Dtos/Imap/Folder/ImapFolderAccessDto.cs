namespace IxdeTec.Ship.Application.Dtos.Imap.Folder;
/// <summary>
/// Adds an id and the display names of the user or group to a folder grant.
/// </summary>
public class ImapFolderAccessDto : CreateImapFolderAccessDto
{
    public long Id { get; set; }
    public string? Username { get; set; }
    public string? UserGroupName { get; set; }
}
