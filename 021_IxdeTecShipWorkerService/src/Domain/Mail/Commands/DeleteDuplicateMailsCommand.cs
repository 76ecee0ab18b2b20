/*
 * Frees disk space by merging mail files that share a message id and have identical bytes but are
 * stored under separate storage entries. For each message id the handler loads all live storage
 * rows and hashes each existing file with MD5. For every group of equal hashes it points the other
 * IMAP rows at the first row's storage, flags their storage rows deleted and removes their files.
 * Errors are counted instead of thrown, and the boolean result tells whether none occurred.
 */
using System.Data.Common;
using IxdeTec.Ship.Worker.Service.Entities.Mail;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Commands;

public record DeleteDuplicateMailsCommand(IEnumerable<DuplicateMailDomain> DuplicateMailDomains) : IRequest<bool>;

public class DeleteDuplicateMailsCommandHandler(
    DbConnection dbConnection, 
    ILogger<DeleteDuplicateMailsCommand> logger) : IRequestHandler<DeleteDuplicateMailsCommand, bool>
{
    private readonly DbConnection _dbConnection = dbConnection;
    private readonly ILogger<DeleteDuplicateMailsCommand> _logger = logger;

    public async Task<bool> Handle(DeleteDuplicateMailsCommand request, CancellationToken cancellationToken)
    {
        // The query joins each IMAP message to its storage and host to build the full file path.
        // It leaves out storage already flagged as deleted, so later runs do not revisit it.
        var query = @"SELECT 
                  di.IMM_IMAPMESSAGEID ImapMessageId,
                  di.FIS_FILESTORAGEID FileStorageId,
                  di.IMM_MESSAGEID MessageId,
                  fh.FSH_HOSTPATH || df.FIS_LOCATION Path,
                  df.FIS_SIZE FileSize
              FROM DV_IMAPMESSAGE di 
              JOIN DV_FILESTORAGE df ON di.FIS_FILESTORAGEID = df.FIS_FILESTORAGEID 
              JOIN DV_FILESTORAGEHOST fh ON df.FSH_FILESTORAGEHOSTID = fh.FSH_FILESTORAGEHOSTID
              WHERE di.IMM_MESSAGEID = :MessageId AND df.FIS_DELETED is NULL";

        long totalSize = 0;
        int numberOfErrors = 0;
        foreach (var mail in request.DuplicateMailDomains)
        {
            var duplicateGroup = await _dbConnection.QueryAsync<GetHashOfMailsResponse>(query, new { MessageId = mail.MessageId });
            // Only message ids whose rows span two or more storage ids need work; a single shared
            // storage, or no rows at all, is skipped.
            if (duplicateGroup.Select(x => x.FileStorageId).Distinct().Count() != 1)
            {
                _logger.LogInformation("Found {DuplicateCount} mails sharing the same message id {MessageId}",
                    duplicateGroup.Count(), mail.MessageId);

                foreach (var duplicateMail in duplicateGroup)
                {
                    try
                    {
                        _logger.LogDebug("Checking hash for message {MessageId} with file storage id {FileStorageId}",
                            duplicateMail.MessageId, duplicateMail.FileStorageId);
                        // A missing or unreadable file leaves Hash null, which keeps that row out
                        // of the grouping below and so out of any deletion.
                        if (File.Exists(duplicateMail.Path))
                        {
                            duplicateMail.Hash = GetFileHash(duplicateMail.Path);
                            _logger.LogDebug(
                                "Hash for message {MessageId} with file storage id {FileStorageId} is {Hash}",
                                duplicateMail.MessageId, duplicateMail.FileStorageId, duplicateMail.Hash);
                        }
                        else
                        {
                            _logger.LogWarning("File {Path} does not exist", duplicateMail.Path);
                        }
                    }
                    catch (Exception e)
                    {
                        numberOfErrors++;
                        _logger.LogError(e, "Error checking hash for message {MessageId}", duplicateMail.MessageId);
                    }
                }

                // Only hashes shared by at least two rows form a group. For example, if storage
                // ids 10, 11 and 12 are found and 10 and 12 hash alike, they form one group and 11
                // is left untouched.
                var duplicateFiles = duplicateGroup
                    .Where(x => x.Hash != null)
                    .GroupBy(x => x.Hash)
                    .Where(x => x.Count() > 1)
                    .ToList();

                foreach (var duplicateFile in duplicateFiles)
                {
                    var deletedSize = 0L;
                    var deletedCount = 0;
                    _logger.LogInformation("Found {DuplicateCount} real duplicates for message {MessageId}",
                        duplicateFile.Count(), mail.MessageId);

                    // The first row of each group, in the order the query returned it, keeps its
                    // storage, and every later row is merged into it.
                    var firstEntry = duplicateFile.First();
                    foreach (var duplicateMail in duplicateFile.Skip(1))
                    {
                        try
                        {
                            // Rows that already reference the kept storage id share its file;
                            // deleting that file would remove the surviving copy, so they are
                            // skipped.
                            if (duplicateMail.FileStorageId != firstEntry.FileStorageId)
                            {
                                await using var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);
                                var updateReferencesSql = @"UPDATE DV_IMAPMESSAGE 
                            SET FIS_FILESTORAGEID = :FileStorageId 
                            WHERE IMM_IMAPMESSAGEID = :ImapMessageId";

                                // This points the IMAP message at the kept storage, so its content
                                // stays reachable after its own file is removed.
                                await _dbConnection.ExecuteAsync(updateReferencesSql, new
                                {
                                    FileStorageId = firstEntry.FileStorageId,
                                    ImapMessageId = duplicateMail.ImapMessageId
                                });
                                // The storage row is only flagged with the database's current
                                // time, which also keeps it out of the selection query on later
                                // runs.
                                var markForDeleteSql = @"UPDATE DV_FILESTORAGE 
                            SET FIS_DELETED = SYSDATE 
                            WHERE FIS_FILESTORAGEID = :FileStorageId";

                                await _dbConnection.ExecuteAsync(markForDeleteSql, new
                                {
                                    FileStorageId = duplicateMail.FileStorageId
                                });
                                // The file is deleted only after the commit, so a failed commit
                                // leaves both the rows and the file as they were.
                                await transaction.CommitAsync(cancellationToken);
                                File.Delete(duplicateMail.Path);

                                deletedSize += duplicateMail.FileSize;
                                deletedCount++;
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure on one row is logged and counted, and the loop goes on
                            // with the rest of the group.
                            _logger.LogWarning(
                                "Error deleting duplicate mail with message id {MessageId} and FileStorageId {FileStorageId}, error: {ErrorMessage}",
                                duplicateMail.MessageId, duplicateMail.FileStorageId, e.Message);
                            numberOfErrors++;
                        }
                    }

                    totalSize += deletedSize;
                    _logger.LogInformation("Deleted {DuplicateCount} duplicates with size {TotalSize} bytes",
                        deletedCount, deletedSize);
                }
            }
        }

        _logger.LogInformation("Deleted total size {TotalSize} bytes", totalSize);
        // Returns true only when no hashing or deletion step threw; missing files are logged but
        // not counted as errors.
        return numberOfErrors == 0;

    }

    /// <summary>
    /// Returns the Base64 text of the file's MD5 digest, a 24-character string used only to compare
    /// contents for equality.
    /// </summary>
    private static string GetFileHash(string filePath)
    {
        using (var md5 = System.Security.Cryptography.MD5.Create())
        {
            using (var stream = File.OpenRead(filePath))
            {
                var hash = md5.ComputeHash(stream);
                var base64String = Convert.ToBase64String(hash);
                return base64String;
            }
        }
    }
}

public record GetHashOfMailsResponse(
    long ImapMessageId, 
    long FileStorageId, 
    string MessageId,
    string Path,
    long FileSize)
{
    /// <summary>
    /// The hashing step fills this after the query; it stays null when the file was missing or
    /// hashing failed.
    /// </summary>
    public string? Hash { get; set; }
};
