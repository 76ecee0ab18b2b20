/*
 * Builds the approval view of one outbound mail. The mail row is fetched by id through
 * MailHandler.GetMailsWhere, and the MIME file its Filename column names is parsed. Addresses,
 * headers, bodies, the names of inline images and videos, and attachment metadata are then copied
 * into an OpenMailDto. The static LoadMessage is also used by LoadAttachmentQueryHandler, which
 * matches the same part names, so naming changes here must be kept in step with that lookup.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Domain.Mail;
using IxdeTec.Ship.Application.Dtos.Mail;
using MediatR;
using MimeKit;
using MimeKit.Text;
using IxdeTec.Ship.Application.Dtos.Mail.FromShip;

namespace IxdeTec.Ship.Application.Domain.Email.FromShip.Commands;

public class ViewMailForApprovalQuery : IRequest<OpenMailDto>
{
    public long MailId { get; set; }
}

public class ViewMailForApprovalQueryHandler(DbConnection dbConnection)
    : MailHandler(dbConnection), IRequestHandler<ViewMailForApprovalQuery, OpenMailDto>
{
    /// <summary>
    /// Reads the MIME file that the mail's row names. Null when there is no such mail or its file
    /// cannot be read.
    /// </summary>
    public async Task<OpenMailDto> Handle(ViewMailForApprovalQuery query, CancellationToken cancellationToken)
    {
        // FirstOrDefault keeps only the first matching row; with no row, mail stays null and is
        // passed on as a null file name.
        var mail = (await GetMailsWhere("WHERE do.OBM_OUTBOUNDMAILID = :MailId", new { query.MailId })).FirstOrDefault();
        var message = await LoadMessage(mail?.Filename, cancellationToken);
        // Past this check, mail is non-null, because a null mail gives a null file name and
        // LoadMessage returns null for it; this is why mail.SenderId below needs no null check.
        if (message == null)
            return null;

        var text = message.TextBody;
        // MimeKit's TextToHtml turns the plain body into HTML; the result is exposed on its own
        // and is also the Html fallback when the message has no HTML body.
        var textAsHtml = text == null ? null : new TextToHtml().Convert(text);
        // Inline parts (not attachments) of these types are listed by the names that Attachment loads.
        var inline = message.BodyParts.OfType<MimePart>().Where(p => !p.IsAttachment).ToList();

        // Headers that share a field name, such as several Received lines, are joined with ", "
        // into one entry, because ToDictionary would throw on duplicate keys. Attachment Size is
        // the length of the part's stored content stream. It is null for attachments that are not
        // MimeParts, such as attached messages.
        return new OpenMailDto
        {
            SenderId = mail.SenderId,
            Sender = MailHelper.StringToAddress(message.From.ToString()),
            Receivers = MailHelper.StringToAddresses(message.To.ToString()),
            Cc = MailHelper.StringToAddresses(message.Cc.ToString()),
            Bcc = MailHelper.StringToAddresses(message.Bcc.ToString()),
            Header = message.Headers.GroupBy(h => h.Field).ToDictionary(g => g.Key, g => string.Join(", ", g.Select(h => h.Value))),
            Subject = message.Subject,
            Time = message.Date,
            MessageId = message.MessageId,
            Html = message.HtmlBody ?? textAsHtml,
            Text = text,
            TextAsHtml = textAsHtml,
            Images = inline.Where(p => p.ContentType.MediaType == "image").Select(p => p.FileName ?? p.ContentId).ToList(),
            Videos = inline.Where(p => p.ContentType.MediaType == "video").Select(p => p.FileName ?? p.ContentId).ToList(),
            Attachments = message.Attachments.Select(a => new AttachmentDto
            {
                // Named as MailHelper.FilenameToAttachments names them.
                Filename = a.ContentDisposition?.FileName ?? a.ContentType.Name,
                ContentType = a.ContentType.MimeType,
                ContentDisposition = a.ContentDisposition?.Disposition,
                Size = (a as MimePart)?.Content?.Stream.Length,
                Header = a.Headers.GroupBy(h => h.Field).ToDictionary(g => g.Key, g => string.Join(", ", g.Select(h => h.Value))),
                ContentId = a.ContentId
            }).ToList()
        };
    }

    /// <summary>
    /// A null file name or a missing file gives null instead of an exception. The file is opened
    /// read-only with FileShare.Read so other readers are not blocked. It is disposed on return,
    /// after LoadAsync has parsed it without persistent mode.
    /// </summary>
    public static async Task<MimeMessage> LoadMessage(string filename, CancellationToken cancellationToken)
    {
        if (filename == null || !File.Exists(filename))
            return null;

        await using var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
        return await MimeMessage.LoadAsync(stream, cancellationToken);
    }
}
