/*
 * Finishes a successful upload and is called by the succeeded, in-progress and not-started
 * handlers. For a mail file it writes a ConfirmUpload message with the server-side file id to the
 * client request stream. For a replication file it deletes the file from disk, then removes its
 * record through the write repository. Any other file type is logged and otherwise left alone.
 */
using Client.Common.EntityFramework;
using Client.Common.Grpc;
using IxdeTec.Transmission.Client.Db;
using IxdeTec.Transmission.Client.Db.Upload;
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;
using IxdeTec.Transmission.Client.Services.Transmission.Upload.Handlers;
using IxdeTec.Client.LiveConnection;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Transmission.Client.Services.Transmission.Upload.Services;

/// <summary>
/// Completes an upload according to the file's type: mail files are confirmed to the server and
/// replication files are removed locally.
/// </summary>
public class UploadStatusService : IUploadStatusService
{
    private readonly IClientStreamWriterWrapper<ClientRequest> _clientStreamWriterWrapper;
    private readonly IRepositoryWrite<FileToUploadRecord> _repositoryWrite;
    private readonly ILogger<IUploadStatusService> _logger;


    public UploadStatusService(IClientStreamWriterWrapper<ClientRequest> clientStreamWriterWrapper, IRepositoryWrite<FileToUploadRecord> repositoryWrite, ILogger<IUploadStatusService> logger)
    {
        _clientStreamWriterWrapper = clientStreamWriterWrapper;
        _repositoryWrite = repositoryWrite;
        _logger = logger;
    }

    public async Task ConfirmSuccessfulUpload(FileToUpload fileToUpload, CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{ClassName}] Confirming successful upload for UploadId: {UploadId}", nameof(SucceededUploadStatusHandler),
            fileToUpload.FileToUploadRecord.UploadId);
        
        // ShipApiFileId must have a value for mail files, or accessing Value throws.
        if (fileToUpload.FileToUploadRecord.FileType == FileType.Mail)
        {
            // The confirmation goes over the client stream writer rather than a separate call, and
            // the mail record stays in the repository.
            await _clientStreamWriterWrapper.WriteAsync(new ClientRequest
            {
                ConfirmUpload = new ConfirmSuccessfulUpload
                {
                    FileId = fileToUpload.FileToUploadRecord.ShipApiFileId!.Value
                }
            }, cancellationToken);
        }
        else if (fileToUpload.FileToUploadRecord.FileType == FileType.ReplicationData)
        {
            // The disk file is deleted before the record is removed, so if the delete throws,
            // RemoveAsync is skipped and the record remains.
            File.Delete(fileToUpload.FileToUploadRecord.AbsolutePath);
            await _repositoryWrite.RemoveAsync(fileToUpload.FileToUploadRecord);
        }
    }
}
