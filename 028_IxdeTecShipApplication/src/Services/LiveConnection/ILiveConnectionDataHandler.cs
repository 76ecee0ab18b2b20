/*
 * Declares cancellable asynchronous operations that move replication files into an upload
 * directory and supply mails and replication files.
 */
using IxdeTec.Ship.Application.Dtos.Mail;

namespace IxdeTec.Ship.Application.Services.LiveConnection;

public interface ILiveConnectionDataHandler
{
    Task MoveReplicationFilesToUploadDirectory(CancellationToken cancellationToken);
    Task<IEnumerable<MailDto>> ProvideMailsAsync(CancellationToken cancellationToken);
    Task<IEnumerable<FileSystemInfo>> ProvideReplicationFilesAsync(CancellationToken cancellationToken);
}
