/*
 * Uploads pending replication-data files on a timer, one at a time, oldest first. Each run loads
 * all FileToUploadRecord rows and keeps those of type ReplicationData. If any exist, it surrounds
 * their uploads with UploadTransmissionStarted and UploadTransmissionCompleted. Every file gets
 * its own DI scope and upload status handler, and its UploadId is pushed into the Serilog log
 * context so that log lines written during its upload carry it. The interval reads the same option
 * as the mails worker and defaults to 30 seconds.
 */
using System.Diagnostics.CodeAnalysis;
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.Db;
using IxdeTec.Transmission.Client.Db.Upload;
using IxdeTec.Transmission.Client.Services.Background.Queues;
using IxdeTec.Transmission.Client.Services.Transmission.Services;
using IxdeTec.Transmission.Client.Services.Transmission.Upload;
using Client.Common.EntityFramework;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog.Context;

namespace IxdeTec.Transmission.Client.Services.Background.Workers;

[SuppressMessage("ReSharper", "TemplateIsNotCompileTimeConstantProblem")]
public class UploadAvailableReplicationsWorker : TransmissionProtocolDependantService
{
    private readonly TimeSpan _executionInterval;
    private readonly IBackgroundTaskQueue _taskQueue;

    public UploadAvailableReplicationsWorker(
        IServiceProvider serviceProvider,
        IBackgroundTaskQueue taskQueue,
        IOptions<BackgroundWorkersOptions> backgroundWorkersOptions,
        ILogger<UploadAvailableReplicationsWorker> logger) : base(serviceProvider, logger)
    {
        _executionInterval = TimeSpan.FromSeconds(backgroundWorkersOptions.Value.UploadAvailableFilesWorkerIntervalSeconds ?? 30);
        _taskQueue = taskQueue;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Logger.LogInformation(
            "[{WorkerName}] Worker running at: {StartTime}", nameof(UploadAvailableReplicationsWorker), DateTimeOffset.UtcNow);
        var executionConfiguration = new WorkerLogicExecutorConfiguration(_executionInterval, stoppingToken);
        var workLogicExecutor = new WorkerLogicExecutor(executionConfiguration, _taskQueue, Logger);
        await workLogicExecutor.ExecuteAsync(DoWorkAsync);
    }

    private async Task DoWorkAsync(CancellationToken cancellationToken)
    {
        using var scope = ServiceProvider.CreateScope();
        var replicationsRepositoryRead = scope.ServiceProvider.GetRequiredService<IRepositoryRead<FileToUploadRecord>>();
        var transmissionStatusService = scope.ServiceProvider.GetRequiredService<ITransmissionStatusService>();
        
        // The query is deferred, so the Any check and the foreach each run the filter, the sort
        // and the FileToUpload projection over the loaded records again.
        var availableReplicationsToUpload =
            (await replicationsRepositoryRead.GetAllAsync())
            .Where(x => x.FileType == FileType.ReplicationData)
            .OrderBy(x => x.CreatedAt)
            .Select(DomainEntities.TransmissionDomain.FileToUpload.NewFileToUpload);
        
        // With no replication files, the run ends without calling the transmission status service.
        if (!availableReplicationsToUpload.Any())
        {
            return;
        }
        
        await transmissionStatusService.UploadTransmissionStarted(cancellationToken);
        
        foreach (var replicationToUpload in availableReplicationsToUpload)
        {
            // Both disposables end with each iteration, so the log property and the scoped
            // services cover one upload only.
            using var _ = LogContext.PushProperty("UploadId", replicationToUpload.FileToUploadRecord.UploadId);
            using var singleUploadScope = ServiceProvider.CreateScope();
            var uploadStatusHandlerFactory = singleUploadScope.ServiceProvider.GetRequiredService<IUploadStatusHandlerFactory>();
            var uploadStatusHandler = uploadStatusHandlerFactory.Create(replicationToUpload);
            // Uploads are awaited in turn. An exception here leaves the loop and skips
            // UploadTransmissionCompleted.
            await uploadStatusHandler.HandleAsync(cancellationToken);
        }
        
        await transmissionStatusService.UploadTransmissionCompleted(cancellationToken);
    }
}
