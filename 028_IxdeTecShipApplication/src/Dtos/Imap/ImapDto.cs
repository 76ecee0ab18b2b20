/*
 * Last backup time and total backup size.
 */
namespace IxdeTec.Ship.Application.Dtos.Imap;
public class ImapDto
{
    public DateTime LastBackup { get; set; }
    public long BackupSize { get; set; }
}
