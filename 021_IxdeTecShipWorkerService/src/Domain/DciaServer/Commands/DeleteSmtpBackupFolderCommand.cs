/*
 * Deletes the smtp/backup folder under the registry data directory, including everything in it, as
 * a MediatR request whose bool result replaces exceptions: true on success or when there was
 * nothing to delete.
 */
using IxdeTec.Ship.Worker.Service.Infrastructure;
using MediatR;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Worker.Service.Domain.DciaServer.Commands;

public record DeleteSmtpBackupFolderCommand() : IRequest<bool>;

public class DeleteSmtpBackupFolderCommandHandler(ILogger<DeleteSmtpBackupFolderCommand> _logger) : IRequestHandler<DeleteSmtpBackupFolderCommand, bool>
{
    public Task<bool> Handle(DeleteSmtpBackupFolderCommand request, CancellationToken cancellationToken)
    {
        // The path lookup is inside the try as well, so a failure there or in the recursive delete
        // is logged and returns false instead of propagating.
        try
        {
            var backupPath = Path.Combine(Utils.GetRegistryDataDir(), "smtp", "backup");

            if (Directory.Exists(backupPath))
            {
                Directory.Delete(backupPath, recursive: true);

                _logger.LogInformation("Deleted SMTP backup folder");
            }
            else
            {
                _logger.LogInformation("SMTP backup folder does not exist, nothing to delete");
            }

            return Task.FromResult(true);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to delete SMTP backup folder");

            return Task.FromResult(false);
        }
    }
}
