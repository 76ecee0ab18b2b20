/*
 * A backup entry that carries its own id.
 */
namespace IxdeTec.Ship.Application.Dtos.Imap;
public class ImapBackupItemDto : ImapBackupBaseDto
{
    public long Id { get; set; }
}
