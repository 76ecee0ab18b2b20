/*
 * Resumes an upload whose record is already marked in progress. It runs the upload executor again
 * without changing the stored status, then confirms completion through the status service.
 */
using IxdeTec.Transmission.Client.Db.Upload;
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;
using IxdeTec.Transmission.Client.Services.Transmission.Upload.Services;

namespace IxdeTec.Transmission.Client.Services.Transmission.Upload.Handlers;

public class InProgressUploadStatusHandler : IUploadStatusHandler
{
    private readonly IUploadExecutor _uploadExecutor;
    private readonly IUploadStatusService _uploadStatusService;
    private readonly FileToUpload _fileToUpload;

    public InProgressUploadStatusHandler(FileToUpload fileToUpload, IUploadExecutor uploadExecutor,
        IUploadStatusService uploadStatusService)
    {
        _fileToUpload = fileToUpload;
        _uploadExecutor = uploadExecutor;
        _uploadStatusService = uploadStatusService;
    }

    public async Task HandleAsync(CancellationToken cancellationToken)
    {
        await _uploadExecutor.ExecuteAsync(_fileToUpload, cancellationToken);

        // Success is read from the record after the executor returns, so confirmation depends on
        // the executor having set UploadStatus; any other status leaves the record untouched here.
        if (_fileToUpload.FileToUploadRecord.UploadStatus == UploadStatus.Succeeded)
        {
            await _uploadStatusService.ConfirmSuccessfulUpload(_fileToUpload, cancellationToken);
        }
    }
}
