using IxdeTec.Ship.Application.Domain.Mail;
using IxdeTec.Ship.Application.Extensions;

namespace IxdeTec.Ship.Application.Dtos.Mail;

/// <summary>
/// Mail data that is received from SQL which is not yet parsed
/// </summary>
public class UnparsedMailDto : MailDto
{
    /// <summary>
    /// These hide the inherited address lists so the raw SQL strings can bind here before parsing.
    /// </summary>
    public String? Sender { get; set; }
    public String Receivers { get; set; }
    public String? Cc { get; set; }
    public String? Bcc { get; set; }
    
    /// <summary>
    /// Parses this unparsed mail into regular mail dto
    /// Does not compute mail attachments as it involves asynchronous filesystem operation
    /// </summary>
    public MailDto Parse()
    {
        // The path is adjusted to the network drive before copying, and a null Filename stays
        // null.
        var filename = Filename?.AdjustToNetworkDrivePath();
        // Attachments is not set here; the caller must await InitializeAttachments on the result.
        return new MailDto
        {
            Id = Id,
            Filename = filename,
            Priority = Priority,
            Subject = Subject,
            Time = Time,
            SenderId = SenderId,
            Sender = MailHelper.StringToAddress(Sender),
            Receivers = MailHelper.StringToAddresses(Receivers),
            Cc = MailHelper.StringToAddresses(Cc),
            Bcc = MailHelper.StringToAddresses(Bcc),
            TotalSize = TotalSize,
            FileSize = FileSize,
            Status = Status
        };
    }
}
