/*
 * Background service that runs once at host start and deletes every file left in the temporary
 * MIME message directory. It does no periodic work and finishes as soon as that sweep ends.
 */
using Smtp.Server.Utils;

namespace Smtp.Server.Services;
public class CleanupService : BackgroundService {
    private ILogger<CleanupService> _logger;

    public CleanupService(ILogger<CleanupService> _logger) {
        this._logger = _logger;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) {
        var path = ProgramPaths.GetMimeMessageTempDirectory();
        var di = new DirectoryInfo(path);

        foreach (FileInfo file in di.GetFiles()) {
            try {
                file.Delete();
            } catch (Exception ex) {
                _logger.LogDebug(
                    "Failed to delete file {FileName}: {Message}",
                    file.FullName,
                    ex.Message);
            }
        }
        return Task.CompletedTask;
    }
}
