/*
 * Handles a record already marked Succeeded by only repeating the completion step. No upload runs;
 * the status service confirms a mail file to the server, or deletes a replication file and its
 * record.
 */
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;
using IxdeTec.Transmission.Client.Services.Transmission.Upload.Services;

namespace IxdeTec.Transmission.Client.Services.Transmission.Upload.Handlers;

public class SucceededUploadStatusHandler : IUploadStatusHandler
{
    private readonly IUploadStatusService _uploadStatusService;
    private readonly FileToUpload _fileToUpload;

    public SucceededUploadStatusHandler(FileToUpload fileToUpload, IUploadStatusService uploadStatusService)
    {
        _fileToUpload = fileToUpload;
        _uploadStatusService = uploadStatusService;
    }

    public async Task HandleAsync(CancellationToken cancellationToken)
    {
        await _uploadStatusService.ConfirmSuccessfulUpload(_fileToUpload, cancellationToken);
    }
}
