using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.Application.Domain.Imap.Folder.Commands;
using IxdeTec.Ship.Application.Domain.Imap.Folder.Queries;
using IxdeTec.Ship.Application.Domain.Imap.Queries;
using IxdeTec.Ship.Application.Domain.IMAP.Queries;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.Imap;
using IxdeTec.Ship.Application.Dtos.Imap.Folder;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.API.Controllers.Imap;

/// <summary>
/// Controller for IMAP backup and restore operations
/// Handles backup creation, restoration, progress tracking and folder access
/// </summary>
[Authorize]
[ApiController]
public class ImapController : BaseController
{
    /// <summary>
    /// Kept separately so this controller can log directly; it is the same logger instance the base
    /// class receives.
    /// </summary>
    private readonly ILogger<BaseController> _logger;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="mediator">MediatR instance for CQRS operations</param>
    /// <param name="logger">Logger instance for diagnostic logging</param>
    public ImapController(IMediator mediator, ILogger<BaseController> logger) : base(mediator, logger)
    {
        // The same logger is also passed to the base constructor.
        _logger = logger;
    }

    /// <summary>
    /// Gets IMAP backup configuration information
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>IMAP backup configuration details</returns>
    [HttpGet("BackupInfo")]

    [CanRead(Permission.System)]
    public Task<ActionResult<ImapDto>> GetIMAPInfo(CancellationToken cancellationToken)
        => SendQueryCheckNull(new GetImapBackupInfoQuery(), cancellationToken);

    /// <summary>
    /// Gets the history of IMAP backups that have been performed
    /// </summary>
    /// <param name="numBackups">Number of backup history entries to retrieve (default: 10)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of historical IMAP backup records</returns>
    [HttpGet("Backup/History")]

    [CanRead(Permission.System)]
    public Task<ActionResult<IEnumerable<ImapBackupDto>>> GetImapHistory([FromQuery] int? numBackups, CancellationToken cancellationToken)
        => SendQuery(new GetImapBackupHistoryQuery { NumBackups = numBackups ?? 10 }, cancellationToken);

    /// <summary>
    /// Returns the stored backup configuration. A missing value is not turned into 404 here, unlike
    /// BackupInfo.
    /// </summary>
    [HttpGet("Backup/Configuration")]

    [CanRead(Permission.System)]
    public Task<ActionResult<ImapBackupConfigurationDto>> GetImapBackupConfiguration(CancellationToken cancellationToken)
        => SendQuery(new GetImapBackupConfigurationQuery(), cancellationToken);

    /// <summary>
    /// Restores IMAP settings from a specified backup file
    /// </summary>
    /// <param name="path">File path of the backup to restore from</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result indicating success or failure of the restore operation</returns>
    [HttpPut(":Restore")]

    [CanWrite(Permission.System)]
    [Audit("IMAP backup restored", true)]
    public Task<ActionResult<ImapResponseDto>> ImapRestore([FromQuery] string path, CancellationToken cancellationToken)
        => SendCommand<ImapResponseDto>(new Application.Domain.Imap.Queries.ImapRestore { ArchivePath = path }, cancellationToken);

    /// <summary>
    /// Initiates an IMAP backup operation
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Response indicating the backup has been initiated</returns>
    [HttpPut(":Backup")]

    [CanWrite(Permission.System)]
    [Audit("IMAP backup started", true)]
    public Task<ActionResult<ImapResponseDto>> ImapBackup(CancellationToken cancellationToken)
        => SendCommand<ImapResponseDto>(new Application.Domain.Imap.Queries.ImapBackup(), cancellationToken);

    /// <summary>
    /// Retrieves all IMAP backup files stored in the server directory
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of IMAP backup files</returns>
    [HttpGet("Backup/ListFiles")]

    [CanRead(Permission.System)]
    public Task<ActionResult<IEnumerable<ImapBackupFileDto>>> GetImapBackupDirectoryFiles(CancellationToken cancellationToken)
        => SendCommand<IEnumerable<ImapBackupFileDto>>(new GetImapBackupFilesQuery(), cancellationToken);

    /// <summary>
    /// Gets IMAP restore progress updates via WebSocket connection
    /// </summary>
    /// <param name="id">Unique identifier of the restore operation</param>
    /// <param name="cancellationToken">Cancellation token</param>
    [AllowAnonymous]
    [CanRead(Permission.System)]
    [HttpGet("/ws/imapbackup/progress")]
    public async Task GetImapProgress([FromQuery] long id, CancellationToken cancellationToken)
    {
        // Plain HTTP calls to this route get 400. Only a websocket upgrade request is accepted.
        if (HttpContext.WebSockets.IsWebSocketRequest)
        {
            // The socket is accepted before the handler runs, so the handler writes to an open
            // connection.
            using (var webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync())
            {
                // The handler is given the open socket and streams progress for this restore id
                // over it. The using block closes the socket when the handler returns.
                var status = await _mediator.Send(new ImapRestoreProgress
                {
                    Id = id,
                    WebSocket = webSocket,
                }, cancellationToken);
            }
        }
        else
        {
            // 400 marks a request that reached this websocket route without asking to upgrade.
            HttpContext.Response.StatusCode = 400;
        }
    }
    /// <summary>
    /// Gets the current state of the IMAP restore operation
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Current restore operation state</returns>
    [HttpGet("Restore/State")]

    [CanRead(Permission.System)]
    public Task<ActionResult<long>> GetRestoreState(CancellationToken cancellationToken)
        => SendCommand(new GetImapRestoreState(), cancellationToken);
    /// <summary>
    /// Gets IMAP backup state updates via WebSocket connection
    /// </summary>
    /// <param name="id">Identifier from the query string (not used)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    [AllowAnonymous]
    [CanRead(Permission.System)]
    [HttpGet("/ws/imapbackup/state")]
    public async Task GetImapBackupState([FromQuery] long id, CancellationToken cancellationToken)
    {
        // As with the progress route, only websocket upgrade requests are served; other requests
        // get 400.
        if (HttpContext.WebSockets.IsWebSocketRequest)
        {
            // The socket stays open for as long as the handler keeps sending state, then it is
            // disposed here.
            using (var webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync())
            {
                // The query id is not passed on, so every client of this route receives the same
                // backup state stream.
                var status = await _mediator.Send(new GetImapBackupState
                {
                    Websocket = webSocket
                }, cancellationToken);
            }
        }
        else
        {
            // 400 marks a request that reached this websocket route without asking to upgrade.
            HttpContext.Response.StatusCode = 400;
        }
    }

    /// <summary>
    /// Retrieves all IMAP folders for the authenticated user
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of IMAP folders accessible to the user</returns>
    [HttpGet("Folder")]

    [CanRead(Permission.MailManage)]
    public Task<ActionResult<IEnumerable<ImapFolderDto>>> GetImapFolders(CancellationToken cancellationToken)
        => SendQuery(new GetImapFoldersQuery
        {
            UserId = GetAuthenticatedUser().Id
        }, cancellationToken);

    /// <summary>
    /// Creates access control for an IMAP folder
    /// </summary>
    /// <param name="dto">Folder access configuration details</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Unique identifier of the created folder access record</returns>
    [HttpPost("Folder/Access")]

    [CanWrite(Permission.MailManage)]
    [Audit("IMAP folder access created", true)]
    public async Task<ActionResult<long>> CreateImapFolderAccess([FromBody] CreateImapFolderAccessDto dto, CancellationToken cancellationToken)
    {
        // The folder is loaded first so its owner can be compared with the caller before any
        // access record is written.
        var folder = await _mediator.Send(new GetImapFolderQuery
        {
            FolderId = dto.FolderId
        }, cancellationToken);

        // Only the owner of the folder may grant access to it. A user with MailManage write
        // permission is still refused for another user's folder.
        if (GetAuthenticatedUser().Id != folder.UserId)
        {
            // Forbid returns 403 rather than 404, so the caller learns that the folder exists but
            // belongs to someone else.
            return Forbid();
        }

        // The command runs only after the ownership check passes, so a refused caller never
        // creates a record.
        return await SendCommand<long>(new CreateImapFolderAccessCommand
        {
            ImapFolderAccess = dto
        }, cancellationToken);
    }

    /// <summary>
    /// Updates IMAP folder access by access ID
    /// </summary>
    /// <param name="id">Unique identifier of the folder access to update</param>
    /// <param name="dto">Updated folder access configuration</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result indicating success or failure of the update operation</returns>
    [HttpPut("Folder/Access/{id}")]
    [CanWrite(Permission.MailManage)]
    [IdExistsInTable("id", typeof(Application.Domain.Shared.ImapFolderAccessTable))]
    [Audit("IMAP folder access modified", true)]
    public async Task<IActionResult> EditImapFolderAccess([FromRoute] long id, [FromBody] CreateImapFolderAccessDto dto, CancellationToken cancellationToken)
    {
        // The folder is looked up from the body's FolderId, and the current folder is looked up
        // from the access record named by the route id.
        var folder = await _mediator.Send(new GetImapFolderQuery
        {
            FolderId = dto.FolderId
        }, cancellationToken);
        var currentFolder = await _mediator.Send(new GetImapFolderQuery
        {
            FolderAccessId = id
        }, cancellationToken);

        // The owner is checked against both the folder named in the new body and the folder the
        // record belongs to, so the request is refused unless the caller owns both.
        if (GetAuthenticatedUser().Id != folder.UserId || GetAuthenticatedUser().Id != currentFolder?.UserId)
        {
            return Forbid();
        }

        // The route id picks the access record to overwrite; IdExistsInTable has already required
        // it to exist.
        return await SendCommand(new EditImapFolderAccessCommand
        {
            Id = id,
            ImapFolderAccess = dto
        }, cancellationToken);
    }

    /// <summary>
    /// Deletes IMAP folder access by access ID
    /// </summary>
    /// <param name="id">Unique identifier of the folder access to delete</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result indicating success or failure of the deletion operation</returns>
    [HttpDelete("Folder/Access/{id}")]
    [CanWrite(Permission.MailManage)]
    [IdExistsInTable("id", typeof(Application.Domain.Shared.ImapFolderAccessTable))]
    [Audit("IMAP folder access removed", true)]
    public async Task<IActionResult> DeleteImapFolderAccess([FromRoute] long id, CancellationToken cancellationToken)
    {
        // The owning folder is found through the access record's id here, not through a folder id
        // in a body, because a delete request carries only the route id.
        var folder = await _mediator.Send(new GetImapFolderQuery
        {
            FolderAccessId = id
        }, cancellationToken);

        // A null result means no folder could be resolved from the access id, so the request ends
        // with 404 before the owner comparison reads UserId.
        if (folder is null)
        {
            return NotFound("Folder access not found");
        }

        // Only the user who owns the folder may remove an access grant on it; other users,
        // whatever their MailManage rights, get 403 and the record is kept.
        if (GetAuthenticatedUser().Id != folder.UserId)
        {
            return Forbid();
        }

        // The record is removed only after both the existence check and the ownership check pass.
        return await SendCommand(new DeleteImapFolderAccessCommand
        {
            Id = id
        }, cancellationToken);
    }
}
