/*
 * Delivers one pending mail file to a set of recipient accounts over three channels: IMAP rows in
 * the database, a POP3 drop directory and an SMTP relay. For IMAP accounts, a transaction is
 * opened on the injected DbConnection, each account's inbox folder is ensured, the file is
 * registered through InsertIntoFileStorage, and one message row with its MIME body-part tree is
 * inserted and linked into every IMAP inbox before commit. On failure, a storage file created by
 * this call is deleted and the exception is rethrown. POP3 copies and relay sends follow outside
 * the transaction, so they run only if the IMAP step succeeded or was skipped.
 */
using System.Data.Common;
using IxdeTec.Ship.Worker.Service.Domain.FileStorage;
using IxdeTec.Ship.Worker.Service.Domain.Mail.Queries;
using IxdeTec.Ship.Worker.Service.Entities.Account;
using IxdeTec.Ship.Worker.Service.Infrastructure;
using IxdeTec.Ship.Worker.Service.MimeUtils;
using Dapper;
using MediatR;
using MimeKit;
using Serilog.Context;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Commands;

public class DistributeMailOnShipCommandHandler : IRequestHandler<DistributeMailOnShip>
{
    private readonly IMediator _mediator;
    private readonly DbConnection _dbConnection;
    private readonly ILogger<DistributeMailOnShip> _logger;

    public DistributeMailOnShipCommandHandler(IMediator mediator, DbConnection dbConnection, ILogger<DistributeMailOnShip> logger)
    {
        _mediator = mediator;
        _dbConnection = dbConnection;
        _logger = logger;
    }

    public async Task Handle(DistributeMailOnShip request, CancellationToken cancellationToken)
    {
        // An empty recipient list returns before file storage or the database is touched.
        if (!request.Accounts.Any())
        {
            return;
        }

        if (request.Accounts.Any(x => x.ImapEnabled))
        {
            await using var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

            // Inbox folders are resolved before any data is written, because creating a folder
            // sequence commits implicitly.
            foreach(var account in request.Accounts.Where(x => x.ImapEnabled))
            {
                // The returned id is discarded here; this call only creates missing inboxes, and
                // AddMailToImap later finds the same folder through the same lookup.
                await GetFolderId(account.Id);
            }

            // The file is deleted on failure only when fileCreated is true, so a file that was
            // already present is left in place.
            var (fileStorageId, fullFilePath, fileCreated) = await _mediator.Send(new InsertIntoFileStorage(request.PendingMail.Filename));

            try
            {
                // A single message row and body-part tree is shared by all IMAP recipients; each
                // account only gets a folder link to it.
                var imapMessageId = await InsertImapMessage(request, fileStorageId, fullFilePath, cancellationToken);
                foreach(var account in request.Accounts.Where(x => x.ImapEnabled))
                {
                    using (LogContext.PushProperty("Recipient", account.Email))
                    using (LogContext.PushProperty("AccountId", account.Id))
                    {
                        await AddMailToImap(imapMessageId, account.Id);
                    }
                }

                // Commit comes after every recipient's link, so a failure for any one account
                // rolls back the message, its body parts and all links together.
                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                if (fileCreated)
                {
                    Utils.TryDeleteFile(fullFilePath, _logger);
                }

                throw;
            }
        }

        foreach(var account in request.Accounts.Where(x => x.Pop3Enabled))
        {
            using (LogContext.PushProperty("Recipient", account.Email))
            using (LogContext.PushProperty("AccountId", account.Id))
            {
                // The copy runs synchronously and does not depend on the database transaction.
                AddMailToPop3(account.Id, request.PendingMail.Filename);
            }
        }

        foreach(var account in request.Accounts.Where(x => x.SmtpRelayEnabled))
        {
            using (LogContext.PushProperty("Recipient", account.Email))
            using (LogContext.PushProperty("AccountId", account.Id))
            {
                await SendMailToSmtpRelay(request, account, cancellationToken);
            }
        }
    }

    private async Task SendMailToSmtpRelay(DistributeMailOnShip request, AccountWithMailDeliveryOption account, CancellationToken cancellationToken)
    {
        // Settings are fetched once per relay account; a disabled relay returns without error or
        // logging.
        var smtpRelaySettings = 
            await _mediator.Send(new GetSmtpRelaySettings(), cancellationToken);

        if(!smtpRelaySettings.Enabled)
        {
            return;
        }

        if(smtpRelaySettings.ForwardPort == smtpRelaySettings.ShipSmtpPort && smtpRelaySettings.Host == "127.0.0.1")
        {
            _logger.LogWarning("Loop detected, skipping SMTP forward.");
            return;
        }

        var message = await MimeMessage.LoadAsync(request.PendingMail.Filename, cancellationToken);

        using var client = new MailKit.Net.Smtp.SmtpClient();
        // The false argument connects without SSL.
        await client.ConnectAsync(smtpRelaySettings.Host, smtpRelaySettings.ForwardPort, false, cancellationToken);
        // The envelope sender is the Sender header, else the first From mailbox; the envelope
        // recipient is this account alone, whatever the To and CC headers list.
        await client.SendAsync(message, message.Sender ?? message.From.Mailboxes.FirstOrDefault(), new[] { MailboxAddress.Parse(account.Email) }, cancellationToken);
        await client.DisconnectAsync(true, cancellationToken);
        _logger.LogInformation("Sent mail to SMTP relay");
    }

    private async Task AddMailToImap(long imapMessageId, long accountId)
    {
        var folderId = await GetFolderId(accountId);
        await InsertImapMessageInFolder(imapMessageId, folderId);

        _logger.LogInformation("Added mail to IMAP");
    }  

    private void AddMailToPop3(long accountId, string filePath)
    {
        // Layout is dataDir/smtp/indir/accountId/filename, one directory per account.
        var indir = Path.Combine(Utils.GetRegistryDataDir(), "smtp", "indir", accountId.ToString());
        Directory.CreateDirectory(indir);
        indir = Path.Combine(indir, Path.GetFileName(filePath));
        // An existing file with the same name is kept, so repeating the delivery does not
        // overwrite or duplicate it.
        if (!File.Exists(indir))
        {
            File.Copy(filePath, indir);
            _logger.LogInformation("Added file to POP3 directory");
        }
    }

    private async Task InsertImapBodyPart(long imapMessageId, string filename, CancellationToken cancellationToken)
    {
        var mimeOffsets = await MimeUtils.MimeUtils.GetMimeOffsets(filename, cancellationToken);
        // The root part is the one with no parent; if several qualify, the first in the
        // dictionary's enumeration is used.
        var ancestor = mimeOffsets.Values.Where(x => x.Parent == null).FirstOrDefault();

        if(ancestor == null)
        {
            _logger.LogWarning("No ancestor found for IMAP body part insertion. Can not insert body parts.");
            return;
        }

        await InsertImapBodyPartRecursive(ancestor, imapMessageId, cancellationToken);
    }

    private async Task InsertImapBodyPartRecursive(MimeUtils.MimeOffsets mimeOffsets, long imapMessageId, CancellationToken cancellationToken)
    {
        const string idSql = "SELECT DV_IMAPBODYPART_seq.nextval FROM dual";
        // The id is taken from the sequence before the insert so it can be stored on the node
        // afterwards and read by the children as their parent id.
        var imapBodyPartId = await _dbConnection.QueryFirstOrDefaultAsync<long>(idSql);

        const string insertSql =
@"INSERT INTO DV_IMAPBODYPART
	(IMB_IMAPBODYPARTID, IMM_IMAPMESSAGEID, IMB_PARENTID, IMB_BODYNO, IMB_HDRSTART, IMB_BODYSTART, IMB_BODYEND, IMB_MIMEBASIC, IMB_CHARSET, IMB_ENCODING)
VALUES
	(:ImapBodyPartId, :ImapMessageId, :ParentId, :BodyNumber, :HeaderStart, :BodyStart, :BodyEnd, :MimeBasic, :MimeCharSet, :MimeEncoding)";

        var param = new DynamicParameters();
        param.Add("ImapBodyPartId", imapBodyPartId);
        param.Add("ImapMessageId", imapMessageId);
        // The root part gets a NULL parent; children are inserted only after their parent, so
        // Parent.BodyPartId is already set.
        param.Add("ParentId", mimeOffsets.Parent?.BodyPartId);
        // A body number of 0 is stored as NULL.
        param.Add("BodyNumber", mimeOffsets.BodyNumber == 0 ? null : mimeOffsets.BodyNumber);
        param.Add("HeaderStart", mimeOffsets.HeaderStart);
        param.Add("BodyStart", mimeOffsets.Start);
        param.Add("BodyEnd", mimeOffsets.End);
        param.Add("MimeBasic", (int)mimeOffsets.MimeBasic);
        param.Add("MimeCharSet", (int)mimeOffsets.CharSet);
        param.Add("MimeEncoding", (int)mimeOffsets.Encoding);
   
        await _dbConnection.ExecuteAsync(insertSql, param);
        mimeOffsets.BodyPartId = imapBodyPartId;

        foreach(var child in mimeOffsets.Children)
        {
            await InsertImapBodyPartRecursive(child, imapMessageId, cancellationToken);
        }
    }

    private async Task InsertImapMessageInFolder(long imapMessageId, long folderId)
    {
        // Each folder has its own sequence, created in GetFolderId, so message UIDs count from 1
        // per folder.
        var seqSql = $"SELECT imapfolder_{folderId}.nextval FROM dual";
        var imapMsgUid = await _dbConnection.QueryFirstOrDefaultAsync<long>(seqSql);

        const string insertSql =
@"INSERT INTO DV_IMAPMSGINFOLDER di 
    (MIF_IMAPMSGINFOLDERID, IMM_IMAPMESSAGEID, IMF_IMAPFOLDERID, MIF_UID, MIF_INTERNALDATE)
VALUES
    (DV_IMAPMSGINFOLDER_seq.nextval, :ImapMessageId, :ImapFolderId, :ImapMsgUid, :InternalDate)";

        await _dbConnection.ExecuteAsync(insertSql, new
        {
            ImapMessageId = imapMessageId,
            ImapFolderId = folderId,
            ImapMsgUid = imapMsgUid,
            InternalDate = DateTime.UtcNow
        });        
    }

    /// <summary>
    /// Looks up the user's inbox, the row with a NULL folder name and IMF_INBOX = 1. If none
    /// exists, it takes a new folder id, creates that folder's UID sequence, inserts the folder
    /// with the id in both the id and UID columns, and grants the user every access right, with the
    /// company id read from dv_user. If the user has no dv_user row, the join yields nothing and no
    /// access row is written.
    /// </summary>
    private async Task<long> GetFolderId(long accountId)
    {
        const string folderSql =
@"SELECT IMF_IMAPFOLDERID 
FROM DV_IMAPFOLDER di 
WHERE di.IMF_FOLDERNAME is NULL AND USR_USERID = :AccountId AND IMF_INBOX = 1";

        var folderId = await _dbConnection.QueryFirstOrDefaultAsync<long?>(folderSql, new { AccountId = accountId });
        if (folderId == null)
        {
            const string seqSql = "select DV_IMAPFOLDER_seq.nextval from dual";
            folderId = await _dbConnection.QueryFirstOrDefaultAsync<long>(seqSql);

            const string createInboxSql =
@"INSERT INTO DV_IMAPFOLDER (
	IMF_IMAPFOLDERID, IMF_UID, USR_USERID, IMF_INBOX 
)
VALUES (
	:FolderId, :FolderId, :AccountId, 1
)";

            // Create a sequence for the folder ids
            var createFolderIdSeqSql =
$"CREATE SEQUENCE G4VESSEL.IMAPFOLDER_{folderId} START WITH 1 INCREMENT BY 1 MINVALUE 1 MAXVALUE 4294967295 NOCACHE";
            // This sequence's nextval supplies MIF_UID in InsertImapMessageInFolder; its MAXVALUE
            // is 2^32−1, the largest unsigned 32-bit value.
            await _dbConnection.ExecuteAsync(createFolderIdSeqSql);

            await _dbConnection.ExecuteAsync(createInboxSql, new
            {
                FolderId = folderId,
                AccountId = accountId
            });

            const string giveRightsSql =
@"INSERT INTO DV_IMAPFOLDERACCESS (
    IFA_IMAPFOLDERACCESSID, IMF_IMAPFOLDERID, USR_USERID, COM_COMPANYID,
    IFA_AR_LOOKUP, IFA_AR_READ, IFA_AR_KEEP, IFA_AR_WRITE,
    IFA_AR_INSERT, IFA_AR_POST, IFA_AR_CREATE, IFA_AR_DELETE_MBOX,
    IFA_AR_DELETE_MESSAGE, IFA_AR_PERFORM_EXPUNGE, IFA_AR_ADMINISTER
)
SELECT
    DV_IMAPFOLDERACCESS_seq.nextval,
    imf.IMF_IMAPFOLDERID,
    :AccountId,
    usr.COM_COMPANYID,
    1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1
FROM dv_imapfolder imf
JOIN dv_user usr ON usr.USR_USERID = :AccountId
WHERE imf.IMF_IMAPFOLDERID = :FolderId
  AND imf.USR_USERID = :AccountId";

            await _dbConnection.ExecuteAsync(giveRightsSql, new
            {
                FolderId = folderId.Value,
                AccountId = accountId
            });
        }

        return folderId.Value;
    }

    /// <summary>
    /// Inserts the message row, reads the generated id back through the RETURNING output parameter,
    /// then inserts the body parts that reference that id.
    /// </summary>
    private async Task<long> InsertImapMessage(DistributeMailOnShip request, long fileStorageId, string filename, CancellationToken cancellationToken)
    {
        const string insertSql =
@"INSERT INTO DV_IMAPMESSAGE di 
    (IMM_IMAPMESSAGEID, FIS_FILESTORAGEID, IMM_MESSAGEID, IMM_FROM, IMM_TO, IMM_CC, IMM_BCC, IMM_SUBJECT, IMM_SORTSUBJECT, IMM_SENT)
VALUES 
    (dv_imapmessage_seq.nextval, :FileStorageId, :MessageId, :MailFrom, :MailTo, :MailCC, :MailBCC, :Subject, :Subject, :SentDate)
RETURNING IMM_IMAPMESSAGEID INTO :Id";

        // Parameters start from the PendingMail object's properties; the explicit Add calls supply
        // the names the SQL binds.
        var param = new DynamicParameters(request.PendingMail);
        param.Add("Id", dbType: System.Data.DbType.Int64, direction: System.Data.ParameterDirection.Output);
        param.Add("FileStorageId", fileStorageId);
        // Text values pass through TakeUpTo with per-column limits such as 200 for Subject;
        // MessageId, CC, BCC and Subject are null-checked, while From and To are not.
        param.Add("MessageId", request.PendingMail.MimeMessageId?.TakeUpTo(100));
        param.Add("MailFrom", request.PendingMail.From.TakeUpTo(500));
        param.Add("MailTo", request.PendingMail.To.TakeUpTo(500));
        param.Add("MailCC", request.PendingMail.CC?.TakeUpTo(1000));
        param.Add("MailBCC", request.PendingMail.Bcc?.TakeUpTo(500));
        param.Add("Subject", request.PendingMail.Subject?.TakeUpTo(200));
        // The sent date is the insertion time in UTC, not a date taken from the mail headers.
        param.Add("SentDate", DateTime.UtcNow);

        var changedRowCount = await _dbConnection.ExecuteAsync(insertSql, param);
        var imapMessageId = param.Get<long>("Id");

        // Body parts are written after the message row because each one stores this message id.
        await InsertImapBodyPart(imapMessageId, filename, cancellationToken);

        return imapMessageId;
    }
}
