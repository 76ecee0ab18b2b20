/*
 * Returns the decoded bytes of one named part of an outbound mail. The mail row is looked up by
 * id, and its MIME file is read with ViewMailForApprovalQueryHandler.LoadMessage. The name is
 * first matched against attachments by content-disposition file name or content-type name, then
 * against body parts by file name or content id, so the names the approval view lists can be
 * fetched here.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Domain.Mail;
using MediatR;
using MimeKit;
namespace IxdeTec.Ship.Application.Domain.Email.FromShip.Commands;

public class LoadAttachmentQuery: IRequest<Stream?>
{
    public long MailId { get; set; }
    public string AttachmentName { get; set; }
}

public class LoadAttachmentQueryHandler(DbConnection dbConnection)
    : MailHandler(dbConnection), IRequestHandler<LoadAttachmentQuery, Stream?>
{
    /// <summary>
    /// The decoded content of the mail's part with that name (attachments named as
    /// MailHelper.FilenameToAttachments names them, then inline parts).
    /// </summary>
    public async Task<Stream?> Handle(LoadAttachmentQuery query, CancellationToken cancellationToken)
    {
        var mail = (await GetMailsWhere("WHERE do.OBM_OUTBOUNDMAILID = :MailId", new { query.MailId })).FirstOrDefault();
        // A missing row leaves mail null, and LoadMessage returns null for a null file name, so an
        // unknown id ends in a null result.
        var message = await ViewMailForApprovalQueryHandler.LoadMessage(mail?.Filename, cancellationToken);
        var part = message?.Attachments.OfType<MimePart>()
                       .FirstOrDefault(a => (a.ContentDisposition?.FileName ?? a.ContentType.Name) == query.AttachmentName)
                   ?? message?.BodyParts.OfType<MimePart>()
                       .FirstOrDefault(p => (p.FileName ?? p.ContentId) == query.AttachmentName);
        if (part?.Content == null)
            return null;

        var content = new MemoryStream();
        await part.Content.DecodeToAsync(content, cancellationToken);
        // The stream is rewound after decoding; otherwise the caller would start reading at its
        // end and get no bytes.
        content.Position = 0;
        return content;
    }
}
