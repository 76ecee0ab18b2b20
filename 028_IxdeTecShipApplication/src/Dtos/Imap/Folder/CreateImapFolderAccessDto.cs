/*
 * Grants access to one IMAP folder for a user or a user group, using eleven separate permission
 * flags that are all false unless set. UserId and UserGroupId are both nullable, and nothing here
 * requires exactly one of them to be given.
 */
namespace IxdeTec.Ship.Application.Dtos.Imap.Folder;
public class CreateImapFolderAccessDto
{
    public long FolderId { get; set; }
    public long? UserId { get; set; }
    public long? UserGroupId { get; set; }
    public bool Lookup { get; set; }
    public bool Read { get; set; }
    public bool Keep { get; set; }
    public bool Write { get; set; }
    public bool Insert { get; set; }
    public bool Post { get; set; }
    public bool Create { get; set; }
    public bool DeleteMessage { get; set; }
    public bool DeleteMessageBox { get; set; }
    public bool PerformExpunge { get; set; }
    public bool Administer { get; set; }
}
