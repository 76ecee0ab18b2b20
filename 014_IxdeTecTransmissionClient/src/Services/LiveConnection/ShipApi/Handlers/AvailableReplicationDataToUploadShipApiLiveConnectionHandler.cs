/*
 * Handles a server message announcing replication data to upload. The file name without extension
 * is parsed as the record Id. A matching upload record is then created if missing, or reset to a
 * new upload session if its last upload failed. Unlike the mail handler, nothing is enqueued here;
 * the method only writes to the upload-record repository.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Client.LiveConnection;
using IxdeTec.Transmission.Client.Db;
using IxdeTec.Transmission.Client.Db.Upload;
using global::Client.Common.EntityFramework;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Transmission.Client.Services.LiveConnection.ShipApi.Handlers;

public class AvailableReplicationDataToUploadShipApiLiveConnectionHandler : IShipApiLiveConnectionHandler
{
	private readonly AvailableReplicationDataToUpload _availableReplicationDataToUpload;
	private readonly IRepositoryRead<FileToUploadRecord> _filesToUploadRepositoryRead;
	private readonly IRepositoryWrite<FileToUploadRecord> _filesToUploadRepositoryWrite;
	private readonly ILogger<AvailableReplicationDataToUploadShipApiLiveConnectionHandler> _logger;

	public AvailableReplicationDataToUploadShipApiLiveConnectionHandler(
		AvailableReplicationDataToUpload availableReplicationDataToUpload,
		IRepositoryRead<FileToUploadRecord> filesToUploadRepositoryRead,
		IRepositoryWrite<FileToUploadRecord> filesToUploadRepositoryWrite,
		ILogger<AvailableReplicationDataToUploadShipApiLiveConnectionHandler> logger)
	{
		_availableReplicationDataToUpload = availableReplicationDataToUpload;
		_filesToUploadRepositoryRead = filesToUploadRepositoryRead;
		_filesToUploadRepositoryWrite = filesToUploadRepositoryWrite;
		_logger = logger;
	}
	
	public async Task HandleAsync(CancellationToken cancellationToken)
	{
		// Guid.Parse throws FormatException when the name is not a GUID, so a name such as "data"
		// stops the handler before any database access.
		var fileId = Guid.Parse(_availableReplicationDataToUpload.FileNameWithoutExt);

		// Matches on file type ReplicationData and the parsed Id; only the first match is used.
		var replicationDataFiles = await _filesToUploadRepositoryRead.GetWhereAsync(record => record.FileType == FileType.ReplicationData && record.Id == fileId);

		var fetchedRecord = replicationDataFiles.FirstOrDefault();
		if (fetchedRecord == null)
		{
			var fileToUploadRecord = FileToUploadRecord.NewRecordFrom(_availableReplicationDataToUpload);
			await _filesToUploadRepositoryWrite.UpsertAsync(fileToUploadRecord);
			_logger.LogInformation("[{ClassName}] New replication file to upload added to db, Id: {Id}, UploadId: {UploadId}",
				nameof(AvailableReplicationDataToUploadShipApiLiveConnectionHandler), fileToUploadRecord.Id, fileToUploadRecord.UploadId);
			// A newly created record needs no status check, so the method returns here.
			return;
		}
		
		if (fetchedRecord.UploadStatus == UploadStatus.Failed)
			await ResetUploadSession(fetchedRecord);
	}
	
	/// <summary>
	/// Sets status NotStarted and a fresh UploadId, then upserts, so a failed upload is retried
	/// under a new session id; records in other statuses are left untouched.
	/// </summary>
	private async Task ResetUploadSession(FileToUploadRecord fetchedRecord)
	{
		var oldUploadId = fetchedRecord.UploadId;
		var newUploadId = Guid.NewGuid();
		_logger.LogInformation("[{ClassName}] Resetting status for failed upload, FileId: {Id}, OldUploadId: {OldUploadId}, NewUploadId: {NewUploadId}",
			nameof(AvailableReplicationDataToUploadShipApiLiveConnectionHandler), fetchedRecord.Id, oldUploadId, newUploadId);
		fetchedRecord.UploadStatus = UploadStatus.NotStarted;
		fetchedRecord.UploadId = newUploadId;
		await _filesToUploadRepositoryWrite.UpsertAsync(fetchedRecord);
	}
}
