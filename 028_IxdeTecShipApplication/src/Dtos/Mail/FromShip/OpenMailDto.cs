/*
 * Mutable mail shape that adds a header map, subject, time, HTML and text bodies, image and video
 * lists and attachment metadata to the members inherited from SenderReceivers.
 */
using IxdeTec.Ship.Application.Dtos.Mail;

namespace IxdeTec.Ship.Application.Dtos.Mail.FromShip;

public class OpenMailDto : SenderReceivers
{
    /// <summary>
    /// Header, Images, Videos and Attachments hold null until assigned, despite their non-nullable
    /// types.
    /// </summary>
    public Dictionary<string, string> Header { get; set; } = null!;
    public string Subject { get; set; } = null!;
    public DateTimeOffset Time { get; set; }
    public string? MessageId { get; set; }
    public string Html { get; set; } = null!;
    public string? Text { get; set; }
    public string? TextAsHtml { get; set; }
    public IEnumerable<string> Images { get; set; } = null!;
    public IEnumerable<string> Videos { get; set; } = null!;
    public IEnumerable<AttachmentDto> Attachments { get; set; } = null!;
}

/// <summary>
/// Describes an attachment by metadata only; every member is nullable, so any may be absent.
/// </summary>
public class AttachmentDto
{
    public string? Filename { get; set; }
    public string? ContentType { get; set; }
    public string? ContentDisposition { get; set; }
    public long? Size { get; set; }
    public Dictionary<string, string>? Header { get; set; }
    public string? ContentId { get; set; }
}
