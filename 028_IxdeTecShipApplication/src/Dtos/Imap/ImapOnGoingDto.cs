/*
 * Two flags showing whether a backup or a restore is running.
 */
namespace IxdeTec.Ship.Application.Dtos.Imap;
public class ImapOnGoingDto
{
    public bool BackupOngoing { get; set; }
    public bool RestoreOngoing { get; set; }
}
