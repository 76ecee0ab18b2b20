using IxdeTec.Client.LiveConnection;
using IxdeTec.Transmission.Client.Db;
using IxdeTec.Transmission.Client.Db.ShipInfo;
using IxdeTec.Transmission.Client.DomainEntities.ShipInternal;
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Transmission.Client.Services.Transmission.Download
{
    public partial class DownloadExecutor
    {
        /// <summary>
        /// Downloads one file (resuming a partial one), verifies it with the server, moves it to the
        /// ship's incoming folder (DataDir/Indir) and drops its record. A file the server no longer
        /// offers is only verified again from what is on disk. False when the file is not verified.
        /// </summary>
        private async Task<bool> DownloadFile(TransmissionFile file, Carrier carrier, ShipInfoRecord shipInfoRecord, CancellationToken cancellationToken) {
            var filePath = _downloadFilesOptions.GetFilePath(file.FileStorageId);
            var isMail = file is MailFile || file is UnconfirmedFile { Type: FileType.Mail };

            if (file is UnconfirmedFile && !File.Exists(filePath)) {
                _logger.LogWarning("[{ClassName}] Unconfirmed file {FileStorageId} is not on disk any more, dropping its record",
                    nameof(DownloadExecutor), file.FileStorageId);
                await DeleteFileToDownloadRecord(file.FileStorageId);
                return false;
            }

            if (file is not UnconfirmedFile) {
                using var transfer = _transferProgress.Start(TransferDirection.Download, isMail ? TransferKind.Mail : TransferKind.Replication,
                    (long)file.FileStorageId, (file as MailFile)?.FileSize ?? 0);
                await _downloadService.DownloadFileAsync(new DownloadFileRequest(file, carrier.Id, transfer), cancellationToken);
            }

            if (!await _downloadService.VerifyHash(new VerifyDownloadFileHashRequest(file), cancellationToken)) {
                return false;
            }

            var destinationDirectory = Path.Combine(shipInfoRecord.DataDir, _downloadFilesOptions.Indir);
            Directory.CreateDirectory(destinationDirectory);
            var destinationPath = Path.Combine(destinationDirectory, Path.GetFileName(filePath));
            File.Move(filePath, destinationPath, true);
            _logger.LogInformation("[{ClassName}] Downloaded file {FileStorageId} moved to {DestinationPath}",
                nameof(DownloadExecutor), file.FileStorageId, destinationPath);

            await DeleteFileToDownloadRecord(file.FileStorageId);
            return true;
        }
    }
}
