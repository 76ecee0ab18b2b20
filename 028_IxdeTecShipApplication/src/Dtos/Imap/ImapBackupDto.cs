/*
 * A backup summary that also holds its list of backup items.
 */
namespace IxdeTec.Ship.Application.Dtos.Imap;
public class ImapBackupDto : ImapBackupBaseDto
{
    public IEnumerable<ImapBackupItemDto> Backups { get; set; } = null!;
}
