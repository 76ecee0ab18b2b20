/*
 * Transfer state of one file. TransferComplete is a separate flag and is not derived from
 * BytesTransferred reaching TotalSize, so each is set on its own.
 */
namespace IxdeTec.Ship.Application.Dtos.Connection;
public class FileDto
{
    public string FileName { get; set; } = null!;
    public long TotalSize { get; set; }
    public long BytesTransferred { get; set; }
    public TransferStatus TransferStatus { get; set; }
    public bool TransferComplete { get; set; }
    public bool StorageFull { get; set; }
}
