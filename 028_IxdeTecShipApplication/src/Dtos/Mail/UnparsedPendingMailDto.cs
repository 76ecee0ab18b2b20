using IxdeTec.Ship.Application.Domain.Mail;
using IxdeTec.Ship.Application.Dtos.Mail.FromShip;
using IxdeTec.Ship.Application.Extensions;

namespace IxdeTec.Ship.Application.Dtos.Mail;

/// <summary>
/// Pending mail data that is received from SQL which is not yet parsed
/// </summary>
public class UnparsedPendingMailDto : PendingMailDto
{
    public String? Sender { get; set; }
    public String Receivers { get; set; }
    public String? Cc { get; set; }
    public String? Bcc { get; set; }
    
    /// <summary>
    /// Parses this unparsed pending mail into regular pending mail dto
    /// </summary>
    public PendingMailDto Parse()
    {
        // Unlike UnparsedMailDto, Attachment is copied as is and no filename path is adjusted.
        return new PendingMailDto
        {
            Id = Id,
            Subject = Subject,
            Time = Time,
            Sender = MailHelper.StringToAddress(Sender),
            Receivers = MailHelper.StringToAddresses(Receivers),
            Cc = MailHelper.StringToAddresses(Cc),
            Bcc = MailHelper.StringToAddresses(Bcc),
            TotalSize = TotalSize,
            Status = Status,
            CompressedSize = CompressedSize,
            Attachment = Attachment
        };
    }
}
