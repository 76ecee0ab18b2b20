/*
 * Settings for a to-ship file transfer job: target path, the email subject and sender to match,
 * notification options and credentials. Unlike the from-ship variant, EmailSubject and EmailSender
 * are non-nullable strings that start null.
 */
namespace IxdeTec.Ship.Application.Dtos.FileTransfer.ToShip;
public class CreateToShipFileTransferConfigurationDto
{
    public long? AccountId { get; set; }
    public long? NotificationAccountId { get; set; }
    public string Name { get; set; } = null!;
    public string Path { get; set; } = null!;
    public string? BackupPath { get; set; }
    public string EmailSubject { get; set; } = null!;
    public string EmailSender { get; set; } = null!;
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? NotificationEmail { get; set; }
    public bool Disabled { get; set; }
    /// <summary>
    /// RegexSubject and RegexSender are nullable bools, so null is a third state besides true and
    /// false.
    /// </summary>
    public bool? RegexSubject { get; set; }
    public bool? RegexSender { get; set; }
    public bool? RunExecutables { get; set; }
    public bool? OverwriteExisting { get; set; }
    public bool? Notify { get; set; }
    public bool? SeparateBackup { get; set; }
}
