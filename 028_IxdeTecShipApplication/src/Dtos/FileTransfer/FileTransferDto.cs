/*
 * Message count, total size and time for one file transfer summary.
 */
namespace IxdeTec.Ship.Application.Dtos.FileTransfer;
public class FileTransferDto
{
    public long NumberOfMessages { get; set; }
    public DateTime Time { get; set; } 
    public long TotalSize { get; set; }
}
