/*
 * Path and file name of one backup file.
 */
namespace IxdeTec.Ship.Application.Dtos.Imap;
public class ImapBackupFileDto
{
    public string Path { get; set; } = null!;
    public string FileName { get; set; } = null!;
}
