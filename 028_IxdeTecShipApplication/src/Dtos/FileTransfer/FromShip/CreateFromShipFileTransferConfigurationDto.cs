/*
 * Settings for a from-ship file transfer job: source path and mask, optional backup path, email
 * fields and credentials. Name and Path are non-nullable strings that stay null until set. The
 * nullable bools and ints keep "not given" distinct from false or 0, unlike Disabled, which reads
 * false when omitted.
 */
namespace IxdeTec.Ship.Application.Dtos.FileTransfer.FromShip;
public class CreateFromShipFileTransferConfigurationDto
{
    public long? AccountId { get; set; }
    public string Name { get; set; } = null!;
    public string Path { get; set; } = null!;
    public string? BackupPath { get; set; }
    public string? EmailSubject { get; set; }
    public string? EmailReceiver { get; set; }
    public string? FileMask { get; set; }
    public string? EmailBody { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool Disabled { get; set; }
    public bool? MultipleFilesPerEmail { get; set; }
    public bool? EmailNeedsApproval { get; set; }
    public int? EmailPriority { get; set; }
    public int? Schedule { get; set; }
}
