/*
 * Runs one download pass for the current carrier. It asks the retriever for replications, mails
 * and unconfirmed downloads, and returns null when that lookup gives no result or (0, 0) when all
 * three sets are empty. Otherwise it marks the download transmission as started and reads the
 * first ship info record. It then passes each set through ProcessInBatchesAsync, which starts
 * DownloadFile for every file in a chunk at once and counts the tasks that ended with true.
 * Replications and unconfirmed downloads go one file per chunk in CreatedAt order, mails in chunks
 * of the configured size.
 */
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.Db;
using IxdeTec.Transmission.Client.Db.Download;
using IxdeTec.Transmission.Client.Db.ShipInfo;
using IxdeTec.Transmission.Client.DomainEntities.ShipInternal;
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;
using IxdeTec.Transmission.Client.Services.ShipInternal.CarrierService;
using IxdeTec.Transmission.Client.Services.Transmission.Progress;
using IxdeTec.Transmission.Client.Services.Transmission.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Client.Common.EntityFramework;

namespace IxdeTec.Transmission.Client.Services.Transmission.Download
{
    public partial class DownloadExecutor: IDownloadExecutor
    {
        private readonly IRepositoryRead<ShipInfoRecord> _shipInfoRepositoryRead;
        private readonly IDownloadService _downloadService;
        private readonly DownloadFilesOptions _downloadFilesOptions;
        private readonly ICarrierService _carrierService;
        private readonly IAvailableFileToDownloadRetriever _availableFileToDownloadRetriever;
        private readonly ITransmissionStatusService _transmissionStatusService;
        private readonly TransferProgressTracker _transferProgress;
        private readonly ILogger<DownloadExecutor> _logger;
        private readonly IServiceProvider _serviceProvider;
        public DownloadExecutor(IRepositoryRead<ShipInfoRecord> shipInfoRepositoryRead, IDownloadService downloadService,
            IOptions<DownloadFilesOptions> downloadFilesOptions, ICarrierService carrierService, IAvailableFileToDownloadRetriever availableFileToDownloadRetriever,
            ITransmissionStatusService transmissionStatusService, TransferProgressTracker transferProgress, ILogger<DownloadExecutor> logger, IServiceProvider serviceProvider) {
            _transferProgress = transferProgress;
            _shipInfoRepositoryRead = shipInfoRepositoryRead;
            _downloadService = downloadService;
            // IOptions<T>.Value is read once here, so MaxNumberOfFetchedFilesPerBatch stays fixed
            // for this executor's lifetime.
            _downloadFilesOptions = downloadFilesOptions.Value;
            _carrierService = carrierService;
            _availableFileToDownloadRetriever = availableFileToDownloadRetriever;
            _transmissionStatusService = transmissionStatusService;
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// The tuple is (mails, settings), where settings is the number of successful replications;
        /// successes among unconfirmed downloads are counted in neither field.
        /// </summary>
        public async Task<(int MailsFetched, int SettingsFetched)?> ExecuteAsync(CancellationToken cancellationToken) {
            var carrier = await _carrierService.GetCurrentCarrierAsync(null);

            var availableFiles = await _availableFileToDownloadRetriever.RetrieveAsync(carrier, cancellationToken);
            if (availableFiles is null)
                return null;

            var (availableReplications, availableMails, unconfirmedDownloads) = availableFiles.Value;

            // Returning here skips both status calls, so an empty pass sends neither a started nor
            // a completed notification.
            if (!availableReplications.Any() && !availableMails.Any() && !unconfirmedDownloads.Any())
                return (0, 0);

            await _transmissionStatusService.DownloadTransmissionStarted(cancellationToken);

            var shipInfoRecord = await _shipInfoRepositoryRead.GetFirstAsync();

            var mails = 0;
            var settings = 0;
            // With chunk size 1 and isReplication true, each replication is its own batch and the
            // first failure stops the rest. For example, with A, B and C ordered by CreatedAt, if
            // B fails then C is never tried and settings is 1.
            if (availableReplications.Any()) {
                var replications =
                    await ProcessInBatchesAsync(true, availableReplications.OrderBy(x => x.CreatedAt), carrier,
                        shipInfoRecord, 1, cancellationToken);
                settings = replications;
                _logger.LogInformation(
                    "[{ClassName}] Finished downloading replications. Successfully fetched {CompletedCount} of {AvailableCount} files",
                    nameof(DownloadExecutor), replications, availableReplications.Count());
            }

            if (availableMails.Any()) {
                // Mails keep the retriever's order, and a batch with no successes does not stop
                // later batches because isReplication is false here. Chunk throws if this size is
                // below 1.
                var fetchedMails = await ProcessInBatchesAsync(false, availableMails, carrier, shipInfoRecord,
                    _downloadFilesOptions.MaxNumberOfFetchedFilesPerBatch, cancellationToken);
                mails = fetchedMails;
                _logger.LogInformation(
                    "[{ClassName}] Finished downloading. Successfully fetched {CompletedCount} of {AvailableCount} files",
                    nameof(DownloadExecutor), fetchedMails, availableMails.Count());
            }
            
            // These follow the same stop-on-first-failure rule as replications.
            if (unconfirmedDownloads.Any()) {
                await ProcessInBatchesAsync(true, unconfirmedDownloads.OrderBy(x => x.CreatedAt), carrier,
                    shipInfoRecord, 1, cancellationToken);
            }

            await _transmissionStatusService.DownloadTransmissionCompleted(cancellationToken);

            return (mails, settings);
        }
        
        private async Task<int> ProcessInBatchesAsync(
            bool isReplication,
            IEnumerable<TransmissionFile> availableFiles, 
            Carrier carrier,
            ShipInfoRecord shipInfoRecord,
            int chunkSize,
            CancellationToken cancellationToken
        ) {
            var batchIndex = 0;
            var completedDownloads = 0;

            // Each chunk is paired with its own task list up front, so the finally block can still
            // count tasks that were added before an exception. Chunk leaves a shorter last chunk:
            // 7 files with size 3 give chunks of 3, 3 and 1.
            var fileBatches = availableFiles
                .Chunk(chunkSize)
                .ToArray()
                .Select(availableFileBatch => new {
                    availableFileBatch,
                    downloadTasks = new List<Task<bool>>()
                })
                .Select(a => (AvailableFileBatch: a.availableFileBatch, DownloadTasks: a.downloadTasks))
                .ToArray();

            foreach (var (availableFileBatch, downloadTasks) in fileBatches) {
                batchIndex++;
                _logger.LogInformation("[{ClassName}] Downloading in batches of size: {FilesPerBatch}, BatchIndex: {BatchIndex}, BatchLength: {BatchLength}", nameof(DownloadExecutor), chunkSize, batchIndex, availableFileBatch.Length);
                try {
                    foreach (var file in availableFileBatch) {
                        // Every DownloadFile call in the chunk is started before any is awaited,
                        // so the downloads in a chunk run concurrently.
                        var downloadTask = DownloadFile(file, carrier, shipInfoRecord, cancellationToken);
                        downloadTasks.Add(downloadTask);
                    }
                    // WhenAll waits for every task and then rethrows one failure; the catch below
                    // logs only its message and moves on to counting.
                    await Task.WhenAll(downloadTasks);
                }
                catch (Exception e) {
                    _logger.LogError("[{ClassName}] Exception appeared during downloading files. Batch index: {BatchIndex}. Details: {Exception}", nameof(DownloadExecutor), batchIndex, e.Message);
                }
                finally {
                    // Faulted tasks and tasks that returned false are left out of the count, so a
                    // batch with one failure still adds its other successes.
                    completedDownloads += GetCompletedDownloads(downloadTasks);
                    _logger.LogInformation("[{ClassName}] Successfully fetched {CompletedCount} files for BatchIndex: {BatchIndex}", nameof(DownloadExecutor), GetCompletedDownloads(downloadTasks), batchIndex);
                }

                // Zero successes in a replication batch ends the whole call, returning the total
                // reached so far.
                if (GetCompletedDownloads(downloadTasks) == 0 && isReplication) {
                    return completedDownloads;
                }
            }

            return completedDownloads;
        }

        /// <summary>
        /// A task counts only if it ran to completion and its result is true. Faulted, canceled or
        /// unfinished tasks and false results are excluded.
        /// </summary>
        private static int GetCompletedDownloads(List<Task<bool>> downloadTasks) {
            return downloadTasks
                .Count(t => t is { IsCompletedSuccessfully: true, Result: true });
        }

        private async Task DeleteFileToDownloadRecord(ulong fileStorageId) {
            // A new DI scope gives this method its own TransmissionClientContext, which is
            // disposed when the method returns.
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<TransmissionClientContext>();
            var unconfirmedFile = await context.FileToDownloadRecords.FirstOrDefaultAsync(x => x.FileStorageId == fileStorageId);
            if (unconfirmedFile is not null) {
                context.FileToDownloadRecords.Remove(unconfirmedFile);
            }

            // When no record matches fileStorageId nothing is removed, and this save has no
            // changes to write.
            await context.SaveChangesAsync();
        }
    }
}
