/*
 * Answers MediatR requests over the folder table and its access-grant table with Dapper, all on
 * the one connection passed to the base handler. The two queries read folders and attach their
 * grants, and the three commands insert, update or delete one grant row each. Create and edit
 * build their grantee and rights parameters through Rights. Create then adds an id drawn from a
 * sequence and the company id, while edit adds the id of the row to change. Each command fails
 * with BadRequest unless exactly one row was affected.
 */
using System.Data.Common;
using System.Net;
using Dapper;
using IxdeTec.Ship.Application.Domain.Imap.Folder.Commands;
using IxdeTec.Ship.Application.Domain.Imap.Folder.Queries;
using IxdeTec.Ship.Application.Dtos.Imap.Folder;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Imap.Folder;

/// <summary>
/// The IMAP folders of DV_IMAPFOLDER and their access rights (DV_IMAPFOLDERACCESS), the tables the
/// mail distribution fills: a folder with no name is the account's inbox.
/// </summary>
public class ImapFolderHandler(DbConnection dbConnection) : BaseHandler(dbConnection),
    IRequestHandler<GetImapFoldersQuery, IEnumerable<ImapFolderDto>>,
    IRequestHandler<GetImapFolderQuery, ImapFolderDto>,
    IRequestHandler<CreateImapFolderAccessCommand, (long, ErrorResult)>,
    IRequestHandler<EditImapFolderAccessCommand, ErrorResult>,
    IRequestHandler<DeleteImapFolderAccessCommand, ErrorResult>
{
    /// <summary>
    /// Base SELECT with no WHERE; each caller appends its own filter. Its aliases are the
    /// ImapFolderDto property names Dapper maps to. NVL turns a null folder name into 'INBOX' and a
    /// null inbox flag into 0.
    /// </summary>
    private const string FolderSql = @"SELECT imf.IMF_IMAPFOLDERID Id,
                                              imf.USR_USERID UserId,
                                              imf.IMF_UID UID,
                                              NVL(imf.IMF_FOLDERNAME, 'INBOX') FolderName,
                                              NVL(imf.IMF_INBOX, 0) IsInbox
                                       FROM DV_IMAPFOLDER imf";

    /// <summary>
    /// Base SELECT for grants, with no WHERE. The join to the folder lets callers filter on the
    /// folder's owner. The user and group joins are LEFT because a grant may name only a user or
    /// only a group, which leaves the other name null. Some aliases are quoted because they are SQL
    /// keywords, such as Insert and Create.
    /// </summary>
    private const string AccessSql = @"SELECT ifa.IFA_IMAPFOLDERACCESSID Id,
                                              ifa.IMF_IMAPFOLDERID FolderId,
                                              ifa.USR_USERID UserId,
                                              usr.USR_NAME Username,
                                              ifa.USG_USERGROUPID UserGroupId,
                                              usg.USG_NAME UserGroupName,
                                              ifa.IFA_AR_LOOKUP Lookup, ifa.IFA_AR_READ ""Read"", ifa.IFA_AR_KEEP Keep,
                                              ifa.IFA_AR_WRITE ""Write"", ifa.IFA_AR_INSERT ""Insert"", ifa.IFA_AR_POST Post,
                                              ifa.IFA_AR_CREATE ""Create"", ifa.IFA_AR_DELETE_MESSAGE DeleteMessage,
                                              ifa.IFA_AR_DELETE_MBOX DeleteMessageBox, ifa.IFA_AR_PERFORM_EXPUNGE PerformExpunge,
                                              ifa.IFA_AR_ADMINISTER Administer
                                       FROM DV_IMAPFOLDERACCESS ifa
                                       JOIN DV_IMAPFOLDER imf ON imf.IMF_IMAPFOLDERID = ifa.IMF_IMAPFOLDERID
                                       LEFT JOIN DV_USER usr ON usr.USR_USERID = ifa.USR_USERID
                                       LEFT JOIN DV_USERGROUP usg ON usg.USG_USERGROUPID = ifa.USG_USERGROUPID";

    /// <summary>The user's folders, each with the access granted on it to others than its owner.</summary>
    public async Task<IEnumerable<ImapFolderDto>> Handle(GetImapFoldersQuery query, CancellationToken cancellationToken)
    {
        // The user's own folders, with rows of higher IMF_INBOX first and then by stored folder
        // name.
        var folders = (await _dbConnection.QueryAsync<ImapFolderDto>(
            FolderSql + " WHERE imf.USR_USERID = :UserId ORDER BY imf.IMF_INBOX DESC, imf.IMF_FOLDERNAME", new { query.UserId })).ToList();
        // One query fetches the grants on all of the user's folders, rather than one query per
        // folder. Grants to the owner are left out, while group grants (user id null) are kept.
        // The result is keyed by folder id.
        var access = (await _dbConnection.QueryAsync<ImapFolderAccessDto>(
            AccessSql + " WHERE imf.USR_USERID = :UserId AND (ifa.USR_USERID IS NULL OR ifa.USR_USERID <> imf.USR_USERID)"
                      + " ORDER BY ifa.IFA_IMAPFOLDERACCESSID", new { query.UserId })).ToLookup(a => a.FolderId);
        foreach (var folder in folders)
        {
            // A lookup returns an empty sequence for a missing key, so a folder with no grants
            // gets an empty list, not null.
            folder.SharedWith = access[folder.Id].ToList();
        }
        return folders;
    }

    /// <summary>The folder (without its access list), by its id or by the id of an access on it; null when none.</summary>
    public Task<ImapFolderDto> Handle(GetImapFolderQuery query, CancellationToken cancellationToken)
    {
        // A null parameter makes its comparison match nothing, so giving only FolderId or only
        // FolderAccessId selects by that id alone. With no match the result is null.
        return _dbConnection.QueryFirstOrDefaultAsync<ImapFolderDto>(FolderSql + @"
                     WHERE imf.IMF_IMAPFOLDERID = :FolderId
                        OR imf.IMF_IMAPFOLDERID = (SELECT ifa.IMF_IMAPFOLDERID FROM DV_IMAPFOLDERACCESS ifa
                                                   WHERE ifa.IFA_IMAPFOLDERACCESSID = :FolderAccessId)",
            new { query.FolderId, query.FolderAccessId });
    }

    public async Task<(long, ErrorResult)> Handle(CreateImapFolderAccessCommand command, CancellationToken cancellationToken)
    {
        // The id is taken from the sequence before the insert, so the same value is written and
        // returned.
        var id = await _dbConnection.QueryFirstAsync<long>("SELECT DV_IMAPFOLDERACCESS_SEQ.NEXTVAL FROM DUAL");
        const string sql = @"INSERT INTO DV_IMAPFOLDERACCESS (
                                 IFA_IMAPFOLDERACCESSID, IMF_IMAPFOLDERID, USR_USERID, USG_USERGROUPID, COM_COMPANYID,
                                 IFA_AR_LOOKUP, IFA_AR_READ, IFA_AR_KEEP, IFA_AR_WRITE, IFA_AR_INSERT, IFA_AR_POST, IFA_AR_CREATE,
                                 IFA_AR_DELETE_MBOX, IFA_AR_DELETE_MESSAGE, IFA_AR_PERFORM_EXPUNGE, IFA_AR_ADMINISTER)
                             VALUES (
                                 :Id, :FolderId, :UserId, :UserGroupId, :CompanyId,
                                 :Lookup, :Read, :Keep, :Write, :Insert, :Post, :Create,
                                 :DeleteMessageBox, :DeleteMessage, :PerformExpunge, :Administer)";
        // The parameter names here must match the :placeholders in the INSERT. Dapper binds them
        // by name, so the column order (DeleteMessageBox before DeleteMessage) does not matter.
        var param = Rights(command.ImapFolderAccess);
        param.Add("Id", id);
        param.Add("CompanyId", await GetCompanyId());
        // ExecuteAsync returns the affected row count, which is 1 for a successful insert. Any
        // other count gives BadRequest, and the drawn id is not returned.
        if (await _dbConnection.ExecuteAsync(sql, param) != 1)
            return ErrorResult.Failure<long>(HttpStatusCode.BadRequest, "Could not create folder access");
        return ErrorResult.Success(id);
    }

    public async Task<ErrorResult> Handle(EditImapFolderAccessCommand command, CancellationToken cancellationToken)
    {
        // Every field is overwritten, including the folder and the grantee. COM_COMPANYID is left
        // unchanged.
        const string sql = @"UPDATE DV_IMAPFOLDERACCESS
                             SET IMF_IMAPFOLDERID = :FolderId, USR_USERID = :UserId, USG_USERGROUPID = :UserGroupId,
                                 IFA_AR_LOOKUP = :Lookup, IFA_AR_READ = :Read, IFA_AR_KEEP = :Keep, IFA_AR_WRITE = :Write,
                                 IFA_AR_INSERT = :Insert, IFA_AR_POST = :Post, IFA_AR_CREATE = :Create,
                                 IFA_AR_DELETE_MBOX = :DeleteMessageBox, IFA_AR_DELETE_MESSAGE = :DeleteMessage,
                                 IFA_AR_PERFORM_EXPUNGE = :PerformExpunge, IFA_AR_ADMINISTER = :Administer
                             WHERE IFA_IMAPFOLDERACCESSID = :Id";
        var param = Rights(command.ImapFolderAccess);
        param.Add("Id", command.Id);
        // An id with no row updates 0 rows and gives BadRequest.
        return await _dbConnection.ExecuteAsync(sql, param) == 1
            ? ErrorResult.Success()
            : ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not edit folder access");
    }

    public async Task<ErrorResult> Handle(DeleteImapFolderAccessCommand command, CancellationToken cancellationToken)
    {
        // Deleting an unknown id affects 0 rows and gives BadRequest.
        return await _dbConnection.ExecuteAsync("DELETE FROM DV_IMAPFOLDERACCESS WHERE IFA_IMAPFOLDERACCESSID = :Id", new { command.Id }) == 1
            ? ErrorResult.Success()
            : ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not delete folder access");
    }

    /// <summary>The grantee and the eleven rights, each stored as 1 or 0.</summary>
    private static DynamicParameters Rights(CreateImapFolderAccessDto access)
    {
        // Shared by create and edit. Renaming a parameter means changing both the INSERT and the
        // UPDATE text. NullableBoolToInt comes from the base handler.
        var param = new DynamicParameters();
        param.Add("FolderId", access.FolderId);
        param.Add("UserId", access.UserId);
        param.Add("UserGroupId", access.UserGroupId);
        param.Add("Lookup", NullableBoolToInt(access.Lookup));
        param.Add("Read", NullableBoolToInt(access.Read));
        param.Add("Keep", NullableBoolToInt(access.Keep));
        param.Add("Write", NullableBoolToInt(access.Write));
        param.Add("Insert", NullableBoolToInt(access.Insert));
        param.Add("Post", NullableBoolToInt(access.Post));
        param.Add("Create", NullableBoolToInt(access.Create));
        param.Add("DeleteMessage", NullableBoolToInt(access.DeleteMessage));
        param.Add("DeleteMessageBox", NullableBoolToInt(access.DeleteMessageBox));
        param.Add("PerformExpunge", NullableBoolToInt(access.PerformExpunge));
        param.Add("Administer", NullableBoolToInt(access.Administer));
        return param;
    }
}
