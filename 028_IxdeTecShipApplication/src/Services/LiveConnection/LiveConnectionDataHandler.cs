/*
 * Hands the uploader two kinds of outgoing data: mails fetched through MediatR, and replication
 * files kept in a ReplicationData folder under the data directory that GetDataDirQuery returns.
 * ProvideReplicationFilesAsync lists that folder. When the folder is empty, it asks for new
 * replication data and writes it as a new .dtf file, so existing files are always used before
 * fresh data is requested. MoveReplicationFilesToUploadDirectory later moves whatever is in the
 * folder into tempdir/outb with a .SYNC extension. Both file methods find the folder through
 * GetReplicationDataPath, which creates it when it is missing.
 */
using IxdeTec.Ship.Application.Domain.Mail.Queries;
using IxdeTec.Ship.Application.Domain.Replication.Queries;
using IxdeTec.Ship.Application.Dtos.Mail;
using IxdeTec.Ship.Common.Domain.Queries;
using MediatR;

namespace IxdeTec.Ship.Application.Services.LiveConnection;

public class LiveConnectionDataHandler(IMediator mediator, ILogger<LiveConnectionDataHandler> logger) : ILiveConnectionDataHandler
{

    private const string _dtfExt = ".dtf";
    private static readonly string _replicationDirectory = "ReplicationData";
    /// <summary>
    /// Static, so every instance shares one gate. Only one caller at a time can list the folder and
    /// possibly create a file, so two concurrent callers cannot both find it empty and each write a
    /// new file.
    /// </summary>
    private static readonly SemaphoreSlim _semaphore = new(1, 1);

    public async Task<IEnumerable<MailDto>> ProvideMailsAsync(CancellationToken cancellationToken)
    {
        var availableMails = await mediator.Send(new GetAvailableMailsToUploadQuery(), cancellationToken);
        // The Ids are logged only when the query returned something; an empty result is returned
        // without logging.
        if (availableMails.Any())
        {
            logger.LogInformation("[{ClassName}] Available mails with Ids: {MailIds}", nameof(LiveConnectionDataHandler), string.Join(", ", availableMails.Select(mail => mail.Id)));
        }
        return availableMails;
    }

    public async Task<IEnumerable<FileSystemInfo>> ProvideReplicationFilesAsync(CancellationToken cancellationToken)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            var replicationDataPath = await GetReplicationDataPath(cancellationToken);


            // Only the top level of the folder is read, and files are sorted by creation time with
            // the oldest first, so the list follows the order in which the data arrived.
            var availableFilesQuery = Directory.GetFiles(replicationDataPath, "*.*", SearchOption.TopDirectoryOnly)
                .Select(f => new FileInfo(f)).OrderBy(f => f.CreationTime);
            var availableReplicationFiles = availableFilesQuery
                .ToList<FileSystemInfo>();

            if (!availableReplicationFiles.Any())
            {
                // Attempt to get new replication data to fill the directory
                var fileContent = await mediator.Send(new GetAvailableReplicationDataQuery(), cancellationToken);
                // A null result means no new data is available, and the empty list is returned as
                // it is.
                if (fileContent != null)
                {

                    //create file from data
                    var guid = Guid.NewGuid();
                    // A new Guid gives each written file a unique name of the form "{guid}.dtf".
                    var replicationFilePath = Path.Combine(replicationDataPath, $"{guid}{_dtfExt}");
                    await File.WriteAllTextAsync(replicationFilePath, fileContent, cancellationToken);
                    availableReplicationFiles.Add(new FileInfo(replicationFilePath));
                }
            }

            if (availableReplicationFiles.Any())
            {
                logger.LogInformation("[{ClassName}] Available replication files: {FileNames}", nameof(LiveConnectionDataHandler), string.Join(", ", availableReplicationFiles.Select(f => f.Name)));
            }

            return availableReplicationFiles;
        }
        finally
        {
            // Released in finally, so a failed query or write does not leave the gate held for
            // later callers.
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Moves all replication files to the upload directory and removes the extension <see cref="_dtfExt"/> and replaces with .SYNC
    /// </summary>
    public async Task MoveReplicationFilesToUploadDirectory(CancellationToken cancellationToken)
    {
        var replicationFiles = Directory.GetFiles(await GetReplicationDataPath(cancellationToken), "*.*", SearchOption.TopDirectoryOnly)
            .Select(f => new FileInfo(f)).OrderBy(f => f.CreationTime);

        if (!replicationFiles.Any())
        {
            return;
        }

        try
        {
            var uploadDir = Path.Combine(await mediator.Send(new GetDataDirQuery(), cancellationToken), "tempdir", "outb");
            logger.LogInformation("Moving replication files {ReplicationFiles} to upload directory {UploadDirectory}", string.Join(", ", replicationFiles.Select(x => x.FullName)), uploadDir);
            // If tempdir/outb does not exist, nothing is moved and the files stay in the
            // replication folder for a later call.
            if (Directory.Exists(uploadDir))
            {
                foreach (var file in replicationFiles)
                {
                    // Replace swaps every ".dtf" in the name, so "abc.dtf" becomes "abc.SYNC".
                    // Files move oldest first, and any moved before an exception stay moved.
                    file.MoveTo(Path.Combine(uploadDir, file.Name.Replace(_dtfExt, ".SYNC"))); // move to temp dir
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged as warnings, and the method returns normally so the caller
            // carries on.
            logger.LogWarning("Unable to move replication files back to upload directoy: {ExceptionMessage}", ex.Message);
        }
    }

    private async Task<string> GetReplicationDataPath(CancellationToken cancellationToken)
    {

        var replicationDataPath = Path.Combine(await mediator.Send(new GetDataDirQuery(), cancellationToken), _replicationDirectory);
        if (!Directory.Exists(replicationDataPath))
        {
            Directory.CreateDirectory(replicationDataPath);
        }

        return replicationDataPath;
    }

}
