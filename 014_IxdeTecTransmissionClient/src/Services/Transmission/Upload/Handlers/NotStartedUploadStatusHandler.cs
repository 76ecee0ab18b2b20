/*
 * Starts an upload that has not begun. The record is first marked InProgress and saved, then the
 * upload executor runs, and a record that ends up Succeeded is confirmed through the status
 * service. Because InProgress is saved first, a run that stops midway leaves the record for the
 * factory to hand to the in-progress handler on a later call.
 */
using Client.Common.EntityFramework;
using IxdeTec.Transmission.Client.Db.Upload;
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;
using IxdeTec.Transmission.Client.Services.Transmission.Upload.Services;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Transmission.Client.Services.Transmission.Upload.Handlers;

public class NotStartedUploadStatusHandler : IUploadStatusHandler
{
    private readonly IRepositoryWrite<FileToUploadRecord> _repositoryWrite;
    private readonly IUploadExecutor _uploadExecutor;
    private readonly IUploadStatusService _uploadStatusService;
    private readonly FileToUpload _fileToUpload;

    public NotStartedUploadStatusHandler(FileToUpload fileToUpload, IRepositoryWrite<FileToUploadRecord> repositoryWrite, IUploadExecutor uploadExecutor, IUploadStatusService uploadStatusService)
    {
        _fileToUpload = fileToUpload;
        _repositoryWrite = repositoryWrite;
        _uploadExecutor = uploadExecutor;
        _uploadStatusService = uploadStatusService;
    }

    public async Task HandleAsync(CancellationToken cancellationToken)
    {
        await UpdateUploadStatus();
        await _uploadExecutor.ExecuteAsync(_fileToUpload, cancellationToken);
        if (_fileToUpload.FileToUploadRecord.UploadStatus == UploadStatus.Succeeded)
        {
            await _uploadStatusService.ConfirmSuccessfulUpload(_fileToUpload,cancellationToken);
        }
    }

    /// <summary>
    /// Changes the shared record object itself, so the executor and the status check afterwards
    /// both see InProgress; the upsert does not get the cancellation token.
    /// </summary>
    private async Task UpdateUploadStatus()
    {
        _fileToUpload.FileToUploadRecord.UploadStatus = UploadStatus.InProgress;
        await _repositoryWrite.UpsertAsync(_fileToUpload.FileToUploadRecord);
    }
}
