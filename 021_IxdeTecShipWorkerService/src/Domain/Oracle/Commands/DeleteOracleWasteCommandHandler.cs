/*
 * Clears old Oracle XE diagnostic files in the oraclexe folder that sits beside the registry data
 * directory. The handler first locates that folder. It then visits the database alert and trace
 * folders and each listener's alert and trace folders. In those folders it either moves a live log
 * aside to a backup name or deletes files past a 30-day age. Every file operation catches its own
 * errors and only logs them, so one locked file does not stop the rest of the run. The handler
 * returns true after a run and false when no oraclexe folder was found.
 */
using IxdeTec.Ship.Worker.Service.Infrastructure;
using MediatR;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Worker.Service.Domain.Oracle.Commands;

public class DeleteOracleWasteCommandHandler : IRequestHandler<DeleteOracleWasteCommand, bool>
{
    private const string oracleFolderName = "oraclexe";
    private const int daysBeforeDeletingLogs = 30;
    private readonly ILogger<DeleteOracleWasteCommand> _logger;

    public DeleteOracleWasteCommandHandler(ILogger<DeleteOracleWasteCommand> logger)
    {
        _logger = logger;
    }

    public async Task<bool> Handle(DeleteOracleWasteCommand request, CancellationToken cancellationToken)
    {
        // When no oraclexe folder is found, nothing is touched and false is returned.
        var (shouldRun, oracleFolder) = IsDeleteOracleWasteSupported();

        if (shouldRun && oracleFolder != null)
        {
            // The database alert folder is only rotated here, never pruned.
            var logPathFolder = Path.Combine(oracleFolder, "app", "oracle", "diag", "rdbms", "xe", "xe", "alert");
            if (Directory.Exists(logPathFolder))
            {
                MoveLogFileToBackupLogFile(logPathFolder, "log.xml");
            }

            var tracePathFolder = Path.Combine(oracleFolder, "app", "oracle", "diag", "rdbms", "xe", "xe", "trace");
            if (Directory.Exists(tracePathFolder))
            {
                MoveLogFileToBackupLogFile(tracePathFolder, "alert_xe.log");
                // Pruning runs after rotation and checks every file in the folder, including
                // backup files, against the same age cutoff.
                DeleteOlderThanXDays(tracePathFolder);
            }

            var listenerFolder = Path.Combine(oracleFolder, "app", "oracle", "diag", "tnslsnr");
            if (Directory.Exists(listenerFolder))
            {
                // Each subfolder is one listener. Its alert folder is pruned, and its trace folder
                // is rotated and then pruned.
                var folders = Directory.GetDirectories(listenerFolder);
                foreach (var folder in folders)
                {
                    var alertPathFolder = Path.Combine(folder, "listener", "alert");
                    if (Directory.Exists(alertPathFolder))
                    {
                        DeleteOlderThanXDays(alertPathFolder);
                    }

                    var listenerTracePathFolder = Path.Combine(folder, "listener", "trace");
                    if (Directory.Exists(listenerTracePathFolder))
                    {
                        MoveLogFileToBackupLogFile(listenerTracePathFolder, "listener.log");
                        DeleteOlderThanXDays(listenerTracePathFolder);
                    }
                }
            }

            _logger.LogInformation("Oracle cleanup job finished");
                
            return true;
        }

        _logger.LogInformation("Oracle most likely not installed by Garrato, skipping deletion of Oracle waste");
        return false;
    }

    /// <summary>
    /// Deletes each file whose last write is more than 30 days before now: a file last written 31
    /// days ago is deleted, while one written 29 days ago is kept. A failure is logged and the loop
    /// moves on, so the file is tried again on the next run.
    /// </summary>
    private void DeleteOlderThanXDays(string alertFolder)
    {
        var files = Directory.GetFiles(alertFolder);
        foreach (var file in files)
        {
            try
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.LastWriteTimeUtc < DateTime.UtcNow.AddDays(daysBeforeDeletingLogs * -1))
                {
                    fileInfo.Delete();
                    _logger.LogInformation("Deleted file {Filename}", fileInfo.FullName);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to delete {Filename}. Will try to delete the file in the next run. Exception: {ExceptionMessage}", file, ex.Message);
            }
        }
    }

    /// <summary>
    /// Renames the file to name_backup.ext, so log.xml becomes log_backup.xml, and overwrites any
    /// earlier backup. This happens only when the file was created over 30 days ago; the age test
    /// uses creation time, not the last write time used for pruning.
    /// </summary>
    private void MoveLogFileToBackupLogFile(string folder, string fileName)
    {
        var fileNameWithExtension = Path.Combine(folder, fileName);
        var backupLogFile = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(fileName)}_backup{Path.GetExtension(fileName)}");

        try
        {
            if (File.Exists(fileNameWithExtension))
            {
                var fileInfo = new FileInfo(fileNameWithExtension);
                if (fileInfo.CreationTimeUtc < DateTime.UtcNow.AddDays(daysBeforeDeletingLogs * -1))
                {
                    File.Move(fileNameWithExtension, backupLogFile, true);
                    _logger.LogInformation("Moved {LogFile} to {BackupLogFile}", fileNameWithExtension, backupLogFile);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to move {LogFile} to {BackupLogFile}. Exception: {ExceptionMessage}", fileNameWithExtension, backupLogFile, ex.Message);
        }
    }

    /// <summary>
    /// Looks in the parent of the registry data directory for a folder named exactly oraclexe. A
    /// missing parent counts as not found.
    /// </summary>
    private (bool shouldRun, string? oracleFolder) IsDeleteOracleWasteSupported()
    {
        var registryDataDir = new DirectoryInfo(Utils.GetRegistryDataDir());
        var oracleFolderContainingFolder = registryDataDir.Parent;
        var isOracleExisting = oracleFolderContainingFolder?.GetDirectories().Select(x => x.Name).Contains(oracleFolderName) ?? false;
        
        if (!isOracleExisting)
        {
            return (false, null);
        }

        return (true, Path.Combine(registryDataDir.Parent.FullName, oracleFolderName));
    }
}
