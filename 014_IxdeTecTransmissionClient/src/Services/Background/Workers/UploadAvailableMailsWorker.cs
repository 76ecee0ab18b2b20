/*
 * Uploads files from the available-mails channel in batches of up to five that run in parallel.
 * DoWorkAsync returns only once the stopping token is cancelled. It waits until the channel has an
 * item, takes up to five, surrounds the batch with UploadTransmissionStarted and
 * UploadTransmissionCompleted, and passes each file to an upload status handler in its own DI
 * scope. Each file is released from the channel's duplicate check once its handling finishes,
 * whether it succeeded or threw.
 */
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.Services.Background.Channels;
using IxdeTec.Transmission.Client.Services.Background.Queues;
using IxdeTec.Transmission.Client.Services.Transmission.Services;
using IxdeTec.Transmission.Client.Services.Transmission.Upload;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IxdeTec.Transmission.Client.Services.Background.Workers;

public class UploadAvailableMailsWorker : TransmissionProtocolDependantService
{
    /// <summary>
    /// Caps the batch size. For example, 12 queued files with none arriving meanwhile are taken as
    /// batches of 5, 5 and 2, each batch finishing before the next is read.
    /// </summary>
    private const int _maxParallelUploadsNumber = 5;
    private readonly TimeSpan _executionInterval;
    private readonly IBackgroundTaskQueue _taskQueue;
    private readonly IAvailableMailsChannel _availableMailsChannel;

    public UploadAvailableMailsWorker(
        IServiceProvider serviceProvider,
        IBackgroundTaskQueue taskQueue,
        IAvailableMailsChannel availableMailsChannel,
        IOptions<BackgroundWorkersOptions> backgroundWorkersOptions,
        ILogger<UploadAvailableMailsWorker> logger) : base(serviceProvider, logger)
    {
        _executionInterval = TimeSpan.FromSeconds(backgroundWorkersOptions.Value.UploadAvailableFilesWorkerIntervalSeconds ?? 30);
        _taskQueue = taskQueue;
        _availableMailsChannel = availableMailsChannel;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Logger.LogInformation("[{WorkerName}] Worker running at: {StartTime}", nameof(UploadAvailableMailsWorker), DateTimeOffset.UtcNow);
        var executionConfiguration = new WorkerLogicExecutorConfiguration(_executionInterval, stoppingToken);
        var workLogicExecutor = new WorkerLogicExecutor(executionConfiguration, _taskQueue, Logger);
        await workLogicExecutor.ExecuteAsync(DoWorkAsync);
    }

    private async Task DoWorkAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await _availableMailsChannel.WaitForAnyElementAsync(stoppingToken);
            var availableMailsToUpload = new List<IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain.FileToUpload>();

            // Stops at the cap or as soon as the channel is empty, so a batch can have fewer than
            // five files.
            while (!_availableMailsChannel.IsEmpty() && availableMailsToUpload.Count < _maxParallelUploadsNumber)
            {
                availableMailsToUpload.Add(await _availableMailsChannel.DequeueAsync(stoppingToken));
            }

            // Disposed at the end of each loop pass, so the status service instance covers one
            // batch only.
            using var scope = ServiceProvider.CreateScope();
            var transmissionStatusService = scope.ServiceProvider.GetRequiredService<ITransmissionStatusService>();

            await transmissionStatusService.UploadTransmissionStarted(stoppingToken);

            var availableMailUploadTasks = availableMailsToUpload
                .Select(mailToUpload => ProcessAvailableMailToUploadTask(mailToUpload, stoppingToken))
                .ToList();

            // Waits for every upload in the batch. If any threw, the exception comes out here
            // after all have finished, and UploadTransmissionCompleted is not reached for that
            // batch.
            await Task.WhenAll(availableMailUploadTasks);

            await transmissionStatusService.UploadTransmissionCompleted(stoppingToken);
        }
    }

    private async Task ProcessAvailableMailToUploadTask(DomainEntities.TransmissionDomain.FileToUpload availableMailToUpload, CancellationToken cancellationToken)
    {
        try
        {
            // Each file gets its own scope, so parallel uploads do not share scoped services.
            using var scope = ServiceProvider.CreateScope();
            var uploadStatusHandlerFactory = scope.ServiceProvider.GetRequiredService<IUploadStatusHandlerFactory>();
            var uploadStatusHandler = uploadStatusHandlerFactory.Create(availableMailToUpload);
            await uploadStatusHandler.HandleAsync(cancellationToken);
        }
        finally
        {
            // Runs in finally, so a failed upload still frees its ShipApiFileId and the file can
            // be enqueued again.
            _availableMailsChannel.RemoveWorkItem(availableMailToUpload);
        }
    }
}
