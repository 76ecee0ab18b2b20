/*
 * Handles a server message announcing a mail to upload. It looks up the stored upload record for
 * that mail. If none exists, it creates and persists one and writes a queued-mail activity entry.
 * If the record's last upload failed, it resets it to a fresh upload session. In every case the
 * record, paired with the announced mail, is then pushed onto the available-mails channel.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Client.LiveConnection;
using IxdeTec.Transmission.Client.DomainEntities;
using IxdeTec.Transmission.Client.Services.Background.Channels;
using IxdeTec.Transmission.Client.Db.Upload;
using IxdeTec.Transmission.Client.Services.Icm;
using global::Client.Common.EntityFramework;
using IxdeTec.Transmission.Client.Db;
using IxdeTec.Transmission.Client.Db.IcmActivity;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Transmission.Client.Services.LiveConnection.ShipApi.Handlers;

public class AvailableMailToUploadShipApiLiveConnectionHandler : IShipApiLiveConnectionHandler
{
	private readonly AvailableMailToUpload _availableMailToUpload;
	private readonly IAvailableMailsChannel _availableMailsChannel;
	private readonly IRepositoryRead<FileToUploadRecord> _filesToUploadRepositoryRead;
	private readonly IRepositoryWrite<FileToUploadRecord> _filesToUploadRepositoryWrite;
	private readonly IcmActivityLog _activityLog;
	private readonly ILogger<AvailableMailToUploadShipApiLiveConnectionHandler> _logger;

	public AvailableMailToUploadShipApiLiveConnectionHandler(AvailableMailToUpload availableMailToUpload,
		IAvailableMailsChannel availableMailsChannel,
		IRepositoryRead<FileToUploadRecord> filesToUploadRepositoryRead,
		IRepositoryWrite<FileToUploadRecord> filesToUploadRepositoryWrite,
		IcmActivityLog activityLog,
		ILogger<AvailableMailToUploadShipApiLiveConnectionHandler> logger)
	{
		_activityLog = activityLog;
		_availableMailToUpload = availableMailToUpload;
		_availableMailsChannel = availableMailsChannel;
		_filesToUploadRepositoryRead = filesToUploadRepositoryRead;
		_filesToUploadRepositoryWrite = filesToUploadRepositoryWrite;
		_logger = logger;
	}
	
	public async Task HandleAsync(CancellationToken cancellationToken)
	{
		// Matches on file type Mail and the announced FileId stored as ShipApiFileId; only the
		// first match is used if several exist.
		var mailsToUpload = await _filesToUploadRepositoryRead.GetWhereAsync(record => record.FileType == FileType.Mail && record.ShipApiFileId == _availableMailToUpload.FileId);

		var fetchedRecord = mailsToUpload.FirstOrDefault();
		if (fetchedRecord == null)
		{
			// When no record exists, one is built from the announcement and stored; the activity
			// entry below is written only on this path, so repeated announcements of the same mail
			// log a single MailQueued entry.
			fetchedRecord = FileToUploadRecord.NewRecordFrom(_availableMailToUpload);
			await _filesToUploadRepositoryWrite.UpsertAsync(fetchedRecord);
			_logger.LogInformation("[{ClassName}] New mail to upload added to db, Id: {Id}, OutBoundMailId: {OutBoundMailId}, UploadId: {UploadId}",
				nameof(AvailableMailToUploadShipApiLiveConnectionHandler), fetchedRecord.Id, _availableMailToUpload.FileId, fetchedRecord.UploadId);

				var domain = _availableMailToUpload;
				await _activityLog.AddAsync(
					type: "MailQueued",
					message: "1 mail in outbox",
					detail:      null,
					user: null,
					mails: [IcmActivityLog.Mail(
						id: domain.FileId,
						subject:  domain.Subject,
						from:   domain.Sender,
						to: domain.Recipients.Select(r => r.Address),
						sizeBytes: domain.FileSize)]);
		}
		else if (fetchedRecord.UploadStatus == UploadStatus.Failed)
			await ResetUploadSession(fetchedRecord);

		// Records in any status other than Failed, such as one already in progress, are enqueued
		// unchanged; the channel item combines the stored record with the current announcement.
		await _availableMailsChannel.EnqueueAsync(DomainEntities.TransmissionDomain.FileToUpload.NewFileToUpload(fetchedRecord, _availableMailToUpload));
	}

	/// <summary>
	/// Gives a failed upload a new UploadId and status NotStarted and persists it, so the next
	/// attempt starts a new upload session rather than continuing under the old id; both ids are
	/// logged for tracing.
	/// </summary>
	private async Task ResetUploadSession(FileToUploadRecord fetchedRecord)
	{
		var oldUploadId = fetchedRecord.UploadId;
		var newUploadId = Guid.NewGuid();
		_logger.LogInformation("[{ClassName}] Resetting status for failed upload, FileId: {Id}, OutBoundMailId: {OutBoundMailId}, OldUploadId: {OldUploadId}, NewUploadId: {NewUploadId}",
			nameof(AvailableMailToUploadShipApiLiveConnectionHandler), fetchedRecord.Id, fetchedRecord.ShipApiFileId, oldUploadId, newUploadId);
		fetchedRecord.UploadStatus = UploadStatus.NotStarted;
		fetchedRecord.UploadId = newUploadId;
		await _filesToUploadRepositoryWrite.UpsertAsync(fetchedRecord);
	}
}
