/*
 * Backup schedule. Day is nullable, and Hour and Minute are plain ints with no range check here.
 */
namespace IxdeTec.Ship.Application.Dtos.Imap;
public class ImapBackupConfigurationDto
{
    public long Id { get; set; }
    public bool Enabled { get; set; }
    public BackupInterval Interval { get; set; }
    public BackupDay? Day { get; set; }
    public int Hour { get; set; }
    public int Minute { get; set; }
}
