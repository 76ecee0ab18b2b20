/*
 * Progress of an archive operation. Every field is nullable, so any of them may be absent.
 */
namespace IxdeTec.Ship.Application.Dtos.Imap;
public class ImapProgressDto
{
    public long? TotalArchives { get; set; }
    public long? CurrentArchive { get; set; }
    public long? Progress { get; set; }
    public long? TotalMessages { get; set; }
    public long? TransferSpeed { get; set; }
    public string? Message { get; set; }
}
