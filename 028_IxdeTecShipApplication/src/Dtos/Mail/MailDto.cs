using System.Text.Json.Serialization;
using IxdeTec.Ship.Application.Domain.Mail;

namespace IxdeTec.Ship.Application.Dtos.Mail;

/// <summary>
/// Attachments stays null until InitializeAttachments is called; Filename is never serialized.
/// </summary>
public class MailDto : SenderReceivers
{
    public long Id { get; set; }
    public uint Priority { get; set; }
    public String? Subject { get; set; }
    public DateTime Time { get; set; }
    public Int32 TotalSize { get; set; }
    public Int32 FileSize { get; set; }
    public string Status { get; set; }
    
    public IEnumerable<string>? Attachments { get; set; }

    /// <summary>
    /// This file name is (possibly) a fully qualified path on disk.
    /// Convert this to <see cref="Attachments"/> using <see cref="InitializeAttachments"/>
    /// </summary>
    [JsonIgnore]
    public string? Filename { get; set; }

    /// <summary>
    /// Must run after Filename is set, since it overwrites Attachments from it.
    /// </summary>
    public async Task InitializeAttachments()
    {
        Attachments = await MailHelper.FilenameToAttachments(Filename);
    }
}
