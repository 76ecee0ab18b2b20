/*
 * Base class for mail handlers that run Dapper queries against the outbound and inbound mail
 * tables on the connection held by BaseHandler. Each method pastes the caller's WHERE text into a
 * fixed SELECT in place of @where, and values go in param for Dapper to bind, as in "WHERE
 * do.OBM_OUTBOUNDMAILID = :MailId" with new { MailId }. Rows are read into an unparsed DTO and
 * turned into the result DTO by its Parse method. Outbound mails get their attachments initialized
 * only on request, while inbound mails always get them.
 */
using IxdeTec.Ship.Application.Dtos.Mail;
using IxdeTec.Ship.Application.Dtos.Mail.FromShip;
using Dapper;
using MimeKit;
using System.Data.Common;
using System.Data.SqlTypes;

namespace IxdeTec.Ship.Application.Domain.Mail;

public class MailHandler(DbConnection dbConnection) : BaseHandler(dbConnection)
{
    /// <summary>
    /// The status argument is a SQL expression put in place of __status__ and selected as Status;
    /// the default reads the stored column unchanged.
    /// </summary>
    public async Task<IEnumerable<MailDto>> GetMailsWhere(string where, object? param=null, string status="do.OBM_STATUS", bool includeAttachments=false)
    {
        const string rawQuery =
        """
        SELECT do.OBM_OUTBOUNDMAILID Id,
                                do.OBM_FILENAME Filename,
                                do.OBM_PRIORITY Priority,
                                do.OBM_SUBJECT Subject,
                                do.OBM_TIME Time,
                                do.OBM_FROM Sender,
                                do.USR_USERID SenderId,
                                do.OBM_TO Receivers,
                                do.OBM_CC Cc,
                                do.OBM_BCC Bcc,
                                do.OBM_COMPSIZE TotalSize,
                                do.OBM_UNCOMPSIZE FileSize,
                                __status__ Status,
                                NULL SplitOn
                         FROM DV_OUTBOUNDMAIL do
                         @where
        """;
        // @where is replaced before __status__, so a where text that itself contains __status__
        // would also be rewritten.
        var query = rawQuery.Replace("@where", where);
        // With splitOn "SplitOn", the columns before the constant NULL column fill UnparsedMailDto
        // and that column alone goes to the ignored object. Dapper buffers the rows by default, so
        // enumerating mails again below does not rerun the query.
        var mails = await _dbConnection.QueryAsync<UnparsedMailDto, object, MailDto>(
            query.Replace("__status__", status),
            (mail, _) => mail.Parse(),
            param,
            splitOn: "SplitOn");

        if (includeAttachments)
        {
            // All InitializeAttachments calls run at once and are awaited before returning, so the
            // mails handed back are the same instances they worked on.
            await Task.WhenAll(mails.Select(x => x.InitializeAttachments()));
        }
        
        return mails;
    }

    /// <summary>
    /// Status is always the stored column, and Attachment is the constant 0. TotalSize here is the
    /// uncompressed size, with the compressed size in CompressedSize, unlike GetMailsWhere. No
    /// attachments are initialized, so the Dapper task is returned directly.
    /// </summary>
    public Task<IEnumerable<PendingMailDto>> GetPendingMailsWhere(string where, object? param = null)
    {
        const string rawQuery =
        """
        SELECT do.OBM_OUTBOUNDMAILID Id,
                                do.OBM_SUBJECT Subject,
                                do.OBM_FROM Sender,
                                do.OBM_TO Receivers,
                                do.OBM_CC Cc,
                                do.OBM_TIME Time,
                                do.OBM_UNCOMPSIZE TotalSize,
                                do.OBM_COMPSIZE CompressedSize,
                                do.OBM_STATUS Status,
                                0 Attachment,
                                NULL SplitOn
                         FROM DV_OUTBOUNDMAIL do
                         @where
        """;
        var query = rawQuery.Replace("@where", where);
        return _dbConnection.QueryAsync<UnparsedPendingMailDto, object, PendingMailDto>(
            query,
            (mail, _) => mail.Parse(),
            param,
            splitOn: "SplitOn");
    }

    /// <summary>
    /// Reads DV_INBOUNDMAIL into the same MailDto shape without a Filename column, and always
    /// initializes every mail's attachments before returning.
    /// </summary>
    public async Task<IEnumerable<MailDto>> GetInboundMailsWhere(string where, object param)
    {
        const string rawQuery =
        """
        SELECT di.IBM_INBOUNDMAILID Id,
                                di.IBM_SUBJECT Subject,
                                di.IBM_FROM Sender,
                                di.IBM_TO Receivers,
                                di.IBM_CC Cc,
                                di.IBM_BCC Bcc,
                                di.IBM_COMPSIZE totalSize,
                                di.IBM_TIME Time,
                                di.IBM_STATUS Status,
                                NULL SplitOn
                         FROM DV_INBOUNDMAIL di
                         @where
        """;
        var query = rawQuery.Replace("@where", where);
        var mails = await _dbConnection.QueryAsync<UnparsedMailDto, object, MailDto>(
            query,
            (mail, _) => mail.Parse(),
            param,
            splitOn: "SplitOn");
        await Task.WhenAll(mails.Select(x => x.InitializeAttachments()));

        return mails;
    }
}
