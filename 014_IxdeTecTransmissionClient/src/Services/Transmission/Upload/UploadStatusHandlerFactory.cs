/*
 * Picks the handler for a file from its stored upload status and passes the shared repository,
 * executor and status service into each handler it builds. A new handler holding the file is
 * created on every call, so each handler serves one file. NotStarted and InProgress both run the
 * upload, Succeeded only confirms, and Failed gets a handler that does nothing.
 */
using Client.Common.EntityFramework;
using IxdeTec.Transmission.Client.Services.Transmission.Upload.Handlers;
using Microsoft.Extensions.Logging;
using IxdeTec.Transmission.Client.Db.Upload;
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;
using IxdeTec.Transmission.Client.Services.Transmission.Upload.Services;

namespace IxdeTec.Transmission.Client.Services.Transmission.Upload;

public class UploadStatusHandlerFactory : IUploadStatusHandlerFactory
{
    private readonly IRepositoryWrite<FileToUploadRecord> _repositoryWrite;
    private readonly IUploadExecutor _uploadExecutor;
    private readonly ILogger<IUploadStatusHandlerFactory> _logger;
    private readonly IUploadStatusService _uploadStatusService;

    public UploadStatusHandlerFactory(IRepositoryWrite<FileToUploadRecord> repositoryWrite, IUploadExecutor uploadExecutor, ILogger<IUploadStatusHandlerFactory> logger,  IUploadStatusService uploadStatusService)
    {
        _repositoryWrite = repositoryWrite;
        _uploadExecutor = uploadExecutor;
        _logger = logger;
        _uploadStatusService = uploadStatusService;
    }

    public IUploadStatusHandler Create(FileToUpload fileToUpload)
    {
        _logger.LogInformation("[{ClassName}] Handling file with upload session id: {UploadId}, status: {UploadStatus}", nameof(UploadStatusHandlerFactory), fileToUpload.FileToUploadRecord.UploadId,
            fileToUpload.FileToUploadRecord.UploadStatus.ToString());

        // The switch uses the same status that is logged just above; an enum value outside the
        // four listed, such as a cast integer, throws ArgumentOutOfRangeException with the status
        // text as the parameter name.
        return fileToUpload.FileToUploadRecord.UploadStatus switch
            {
                UploadStatus.NotStarted => new NotStartedUploadStatusHandler(fileToUpload, _repositoryWrite, _uploadExecutor, _uploadStatusService),
                UploadStatus.InProgress => new InProgressUploadStatusHandler(fileToUpload, _uploadExecutor, _uploadStatusService),
                UploadStatus.Failed => new FailedUploadStatusHandler(),
                UploadStatus.Succeeded => new SucceededUploadStatusHandler(fileToUpload, _uploadStatusService),
                _ => throw new ArgumentOutOfRangeException(fileToUpload.FileToUploadRecord.UploadStatus.ToString(), "Invalid upload status")
            };
    }
}
