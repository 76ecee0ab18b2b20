/*
 * Records one outbound mail from a pending mail entity and logs a summary of it. The handler first
 * reads a new id from the DV_OUTBOUNDMAIL_SEQ sequence, then inserts that id into DV_OUTBOUNDMAIL
 * along with the entity's fields and the status the caller gives. The same id appears in the log
 * line. The status is stored exactly as passed; its text label is used only for logging.
 */
using Dapper;
using System.Data.Common;
using MediatR;
using Microsoft.Extensions.Logging;
using IxdeTec.Ship.Worker.Service.Infrastructure;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Commands;

/// <summary>
/// Status goes straight into OBM_STATUS; nothing here checks it against the values the log switch
/// knows.
/// </summary>
public record AddOutboundMail(Entities.Mail.PendingMailEntity PendingMailEntity, int Status)
    : IRequest;

public class AddOutboundMailHandler(
    DbConnection dbConnection, 
    ILogger<AddOutboundMail> logger) : IRequestHandler<AddOutboundMail> 
{
    public async Task Handle(AddOutboundMail request, CancellationToken cancellationToken)
    {
        // Get the next outbound mail ID
        var sqlId = "SELECT DV_OUTBOUNDMAIL_SEQ.nextval FROM dual";
        // The id is fetched in its own round trip before the insert, so it is known for both the
        // insert and the log. With no row returned, the long defaults to 0.
        var outboundMailId = await dbConnection.QueryFirstOrDefaultAsync<long>(sqlId);

        // Insert into DV_OUTBOUNDMAIL
        var sql = @"INSERT INTO DV_OUTBOUNDMAIL (
    OBM_OUTBOUNDMAILID,
    VES_VESSELID,
    USR_USERID,
    OBM_TIME,
    OBM_STATUS,
    OBM_TO,
    OBM_CC,
    OBM_BCC,
    OBM_FROM,
    OBM_SUBJECT,
    OBM_COMPSIZE,
    OBM_UNCOMPSIZE,
    OBM_FILENAME,
    OBM_MIMEMESSAGEID,
    OBM_DUALOGMAILID,
    OBM_PRIORITY
) 
VALUES (
    :OutboundMailId,
    :ShipId,
    :UserId,
    :UtcNow,
    :Status,
    :MailTo,
    :MailCC,
    :MailBcc,
    :MailFrom,
    :Subject,
    :FileSize,
    :FileSize,
    :Filename,
    :MailId,
    :GarratoMailId,
    1
)";
        // Size is bound to both OBM_COMPSIZE and OBM_UNCOMPSIZE, so the two are always equal.
        // OBM_TIME is the handler's current UTC time, not the entity's Time. The priority column
        // is always 1.
        var rowsAffected = await dbConnection.ExecuteAsync(sql, new
        {
            OutboundMailId = outboundMailId,
            ShipId = request.PendingMailEntity.ShipId,
            UserId = request.PendingMailEntity.UserId,
            MailTo = request.PendingMailEntity.To,
            MailCC = request.PendingMailEntity.CC,
            MailBcc = request.PendingMailEntity.Bcc,
            MailFrom = request.PendingMailEntity.From,
            Subject = request.PendingMailEntity.Subject,
            FileSize = request.PendingMailEntity.Size,
            Filename = request.PendingMailEntity.Filename,
            MailId = request.PendingMailEntity.MimeMessageId,
            GarratoMailId = request.PendingMailEntity.GarratoMailId,
            Status = request.Status,
            UtcNow = DateTime.UtcNow
        });

        // Only 7 and 14 have labels; any other status is still inserted but logs as "Unknown".
        var statusText = request.Status switch
        {
            7 => "Pending",
            14 => "Requires approval",
            _ => "Unknown"
        };

        // Blank or whitespace-only To, CC and Bcc values are skipped, so no empty entries appear
        // in the list. For example, To "a@x", CC null and Bcc "b@y" give "a@x, b@y".
        var toRecipientCombinedText = new List<string>();
        if (!string.IsNullOrWhiteSpace(request.PendingMailEntity.To))
            toRecipientCombinedText.Add(request.PendingMailEntity.To);
        if (!string.IsNullOrWhiteSpace(request.PendingMailEntity.CC))
            toRecipientCombinedText.Add(request.PendingMailEntity.CC);
        if (!string.IsNullOrWhiteSpace(request.PendingMailEntity.Bcc))
            toRecipientCombinedText.Add(request.PendingMailEntity.Bcc);
        var recipientText = string.Join(", ", toRecipientCombinedText);

        recipientText = Utils.TakeUpTo(recipientText, 1000);
        // Logging happens only after the insert, so an insert that throws leaves no log entry. Bcc
        // recipients are included in the logged text.
        logger.LogInformation("Inserted outbound mail with id: {OutboundMailId}, Recipient(s): {Recipients}, Status: {Status}", outboundMailId, recipientText, statusText);
    }
}
