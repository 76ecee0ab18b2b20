/*
 * Handles the server's confirmation of a mail status update. When the update succeeded, the upload
 * record with the confirmed file id is removed, but only if its own upload status is Succeeded. A
 * missing record, an unfinished record or a failed confirmation each log a warning and leave the
 * database unchanged.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Client.LiveConnection;
using IxdeTec.Transmission.Client.Db.Upload;
using global::Client.Common.EntityFramework;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Transmission.Client.Services.LiveConnection.ShipApi.Handlers;

public class DropMailRecordFromDbShipApiLiveConnectionHandler : IShipApiLiveConnectionHandler
{
	private readonly ConfirmStatusUpdate _confirmStatusUpdate;
	private readonly IRepositoryRead<FileToUploadRecord> _filesToUploadRepositoryRead;
	private readonly IRepositoryWrite<FileToUploadRecord> _filesToUploadRepositoryWrite;
	private readonly ILogger<DropMailRecordFromDbShipApiLiveConnectionHandler> _logger;

	public DropMailRecordFromDbShipApiLiveConnectionHandler(ConfirmStatusUpdate confirmStatusUpdate,
		IRepositoryRead<FileToUploadRecord> filesToUploadRepositoryRead,
		IRepositoryWrite<FileToUploadRecord> filesToUploadRepositoryWrite,
		ILogger<DropMailRecordFromDbShipApiLiveConnectionHandler> logger)
	{
		_confirmStatusUpdate = confirmStatusUpdate;
		_filesToUploadRepositoryRead = filesToUploadRepositoryRead;
		_filesToUploadRepositoryWrite = filesToUploadRepositoryWrite;
		_logger = logger;
	}
	
	public async Task HandleAsync(CancellationToken cancellationToken)
	{
		if (_confirmStatusUpdate.Succeeded)
		{
			// The lookup matches on ShipApiFileId alone, without a file-type filter, and uses the
			// first match.
			var wantedMails = await _filesToUploadRepositoryRead.GetWhereAsync(record => record.ShipApiFileId == _confirmStatusUpdate.FileId);

			var fileToUpload = wantedMails.FirstOrDefault();
			// A null result means no record exists for the id, as when the same confirmation
			// arrives twice after the first one removed it.
			if (fileToUpload == null)
			{
				_logger.LogWarning("[{ClassName}] Trying to remove already removed entity with OutBoundMailId: {Id}",
					nameof(DropMailRecordFromDbShipApiLiveConnectionHandler), _confirmStatusUpdate.FileId.ToString());
				return;
			}

			// This guard keeps records whose upload has not reached Succeeded, so a confirmation
			// cannot drop a mail that still needs uploading.
			if (fileToUpload.UploadStatus != UploadStatus.Succeeded)
			{
				_logger.LogWarning("[{ClassName}] Trying to remove not succeeded entity with OutBoundMailId: {Id}",
					nameof(DropMailRecordFromDbShipApiLiveConnectionHandler), _confirmStatusUpdate.FileId.ToString());
				return;
			}
			
			await _filesToUploadRepositoryWrite.RemoveAsync(fileToUpload);
		}
		else
			_logger.LogWarning("[{ClassName}] Failed to update status on ShipAPI side, next attempt will be rescheduled, OutBoundMailId: {Id}",
				nameof(DropMailRecordFromDbShipApiLiveConnectionHandler), _confirmStatusUpdate.FileId.ToString());
	}
}
