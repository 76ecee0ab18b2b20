/*
 * Tracks a file to download by its storage id, with its type name and optional recipient ids.
 */
using Client.Common.EntityFramework.Entities;

namespace IxdeTec.Transmission.Client.Db.Download;

public class FileToDownloadRecord : BaseAuditableEntity
{
    public ulong FileStorageId { get; init; }
    public string Type { get; set; } = FileType.Mail.ToString();
    public string? RecipientIds { get; set; }
}
