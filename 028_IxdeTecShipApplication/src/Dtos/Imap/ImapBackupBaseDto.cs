/*
 * Shared time, size, folder, type and status fields for IMAP backup entries.
 */
namespace IxdeTec.Ship.Application.Dtos.Imap;
public class ImapBackupBaseDto
{
    public DateTime Time { get; set; }
    public long Size { get; set; }
    public string Folder { get; set; } = null!;
    public BackupType Type { get; set; }
    public BackupStatus Status { get; set; }
}
