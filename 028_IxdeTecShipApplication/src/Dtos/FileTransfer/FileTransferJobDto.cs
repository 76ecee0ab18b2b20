/*
 * One transfer job. Direction is free text and Status is a plain int, so neither is limited to a
 * fixed set of values here.
 */
namespace IxdeTec.Ship.Application.Dtos.FileTransfer;
public class FileTransferJobDto
{
    public string AppName { get; set; } = null!;
    public string Direction { get; set; } = null!;
    public int Status { get; set; }
    public long Id { get; set; }
}
