/*
 * Applies the server's transmission-protocol flag to the client. When the flag differs from the
 * cached value, the cache is updated first. Every registered protocol-dependent service is then
 * started for the new protocol or stopped for the old one. Switching to the old protocol also
 * deletes the files in the download directory and removes every upload record.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Client.LiveConnection;
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.Db.Upload;
using IxdeTec.Transmission.Client.Services.Background.Workers;
using IxdeTec.Transmission.Client.Services.MemoryCache.TransmissionProtocol;
using global::Client.Common.EntityFramework;
using global::Client.Common.Extensions;

namespace IxdeTec.Transmission.Client.Services.LiveConnection.ShipApi.Handlers;

public class TransmissionProtocolInfoShipApiLiveConnectionHandler : IShipApiLiveConnectionHandler
{
	private readonly TransmissionProtocolInfo _transmissionProtocolInfo;
	private readonly ITransmissionProtocolCache _transmissionProtocolCache;
	private readonly IEnumerable<TransmissionProtocolDependantService> _transmissionProtocolDependantServices;
	private readonly IRepositoryWrite<FileToUploadRecord> _filesToUploadRepositoryWrite;
	private readonly DownloadFilesOptions _downloadFilesOptions;

	public TransmissionProtocolInfoShipApiLiveConnectionHandler(
		TransmissionProtocolInfo transmissionProtocolInfo,
		ITransmissionProtocolCache transmissionProtocolCache,
		IEnumerable<TransmissionProtocolDependantService> transmissionProtocolDependantServices,
		IRepositoryWrite<FileToUploadRecord> filesToUploadRepositoryWrite,
		DownloadFilesOptions downloadFilesOptions)
	{
		_transmissionProtocolInfo = transmissionProtocolInfo;
		_transmissionProtocolCache = transmissionProtocolCache;
		_transmissionProtocolDependantServices = transmissionProtocolDependantServices;
		_filesToUploadRepositoryWrite = filesToUploadRepositoryWrite;
		_downloadFilesOptions = downloadFilesOptions;
	}

	public async Task HandleAsync(CancellationToken cancellationToken)
	{
		// Comparing against the cached value makes repeated messages carrying the same flag a
		// no-op, so services are not restarted each time.
		var usesNewTransmissionProtocol = _transmissionProtocolCache.UsesNewTransmissionProtocol();
			
		//Toggle use of new transmission protocol on change
		if (_transmissionProtocolInfo.IsNewTransmissionProtocolInUse == usesNewTransmissionProtocol)
			return;
			
		//Set cached value
		_transmissionProtocolCache.SetUseNewTransmissionProtocolValue(_transmissionProtocolInfo.IsNewTransmissionProtocolInUse);
			
		//Set running services
		if(_transmissionProtocolInfo.IsNewTransmissionProtocolInUse)
			await _transmissionProtocolDependantServices.SelectAsync(async service => await service.StartAsync(cancellationToken), cancellationToken);
		else
		{
			// Stopping runs first and the cleanup happens only on this branch; switching to the
			// new protocol keeps existing files and records.
			await _transmissionProtocolDependantServices.SelectAsync(async service => await service.StopAsync(cancellationToken), cancellationToken);
			//Clean up all files that were uploaded and downloaded in previous run
			await ClearUpTransmissionData();
		}
	}

	/// <summary>
	/// Deletes only files at the top level of the download directory, leaving subdirectories, and
	/// skips deletion when the directory does not exist; upload records are removed in either case.
	/// A File.Delete failure throws out of the handler before RemoveAllAsync runs.
	/// </summary>
	private async Task ClearUpTransmissionData()
	{
		//Delete downloaded files
		if (Directory.Exists(_downloadFilesOptions.DownloadDirectoryFullPath))
		{
			var filesInDirectory = Directory.GetFiles(_downloadFilesOptions.DownloadDirectoryFullPath);
			foreach (var file in filesInDirectory)
			{
				File.Delete(file);
			}
		}
		
		//Then clear up all repository records of file uploads
		await _filesToUploadRepositoryWrite.RemoveAllAsync();
	}
}
