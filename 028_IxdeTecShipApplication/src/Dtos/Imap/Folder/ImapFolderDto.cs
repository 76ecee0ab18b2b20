/*
 * One IMAP folder owned by a user. ParentId and UID are nullable, and SharedWith lists the
 * folder's access grants and starts null until assigned.
 */
namespace IxdeTec.Ship.Application.Dtos.Imap.Folder;
public class ImapFolderDto
{
    public long Id { get; set; }
    public long UserId { get; set; }
    public long? ParentId { get; set; }
    public long? UID { get; set; }
    public string FolderName { get; set; } = null!;
    public bool NoInferiors { get; set; }
    public bool NoSelect { get; set; }
    public bool IsMarked { get; set; }
    public bool IsInbox { get; set; }
    public IEnumerable<ImapFolderAccessDto> SharedWith { get; set; } = null!;
}
