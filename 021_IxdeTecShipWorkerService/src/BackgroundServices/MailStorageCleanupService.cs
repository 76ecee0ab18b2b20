/*
 * Runs a one-time removal of duplicate stored mails in batches, and saves its progress to a JSON
 * job file so that a restart resumes where it stopped. Each batch comes from a mediator query
 * keyed by the number of rows already processed. The batch is deleted by a mediator command, and
 * only then added to that number and saved. When a query returns no rows, the job is marked done,
 * and later starts see the flag and return at once. Any exception restarts the whole pass after
 * ten seconds, which re-reads the job file.
 */
using System.Text.Json;
using IxdeTec.Ship.Worker.Service.Domain.Mail.Commands;
using IxdeTec.Ship.Worker.Service.Domain.Mail.Queries;
using IxdeTec.Ship.Worker.Service.Entities.Mail;
using IxdeTec.Ship.Worker.Service.Infrastructure;
using MediatR;
using Serilog.Context;

namespace IxdeTec.Ship.Worker.Service.BackgroundServices;

public class MailStorageCleanupService(
    IServiceProvider serviceProvider,
    ILogger<MailStorageCleanupService> logger)
    : BackgroundService
{
    private readonly IServiceProvider _serviceProvider = serviceProvider;
    private readonly ILogger<MailStorageCleanupService> _logger = logger;
    /// <summary>
    /// The job file lives in the content root and holds the processed-row count and the done flag
    /// between runs.
    /// </summary>
    private readonly string _filePath = Path.Combine(Utils.GetContentRoot(), "cleanupJob.json");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var ls = LogContext.PushProperty("CleanupService", nameof(MailStorageCleanupService));
        // Avoid blocking the host startup by yielding immediately
        await Task.Yield();
        var successfulRun = false;
        while (!successfulRun)
        {
            try
            {
                _logger.LogInformation("Starting mail storage cleanup");

                // A missing file is created with a default job, so the read below always finds a
                // file; an unreadable or null document also falls back to a fresh job, which
                // starts again from zero rows.
                if (!File.Exists(_filePath))
                {
                    File.WriteAllText(_filePath, JsonSerializer.Serialize(new CleanupJob()));
                }

                var json = await File.ReadAllTextAsync(_filePath);
                CleanupJob catchUpInfo;

                try
                {
                    catchUpInfo = JsonSerializer.Deserialize<CleanupJob>(json) ?? new CleanupJob();
                }
                catch (JsonException)
                {
                    catchUpInfo = new CleanupJob();
                }

                if (catchUpInfo.CleanupDone)
                {
                    _logger.LogInformation("Cleanup already done");
                    return;
                }

                // Neither loop tests stoppingToken itself; the token is only passed to the
                // mediator calls and delays, and a cancelled Task.Delay in the catch block throws
                // out of the service.
                while (true)
                {
                    using var scope = _serviceProvider.CreateScope();
                    var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

                    // The processed count is the query argument; for example, after a first batch
                    // of 50 deleted rows the file holds 50 and the next query is
                    // GetMailDuplicates(50).
                    var duplicateMails =
                        await mediator.Send(new GetMailDuplicates(catchUpInfo.RowsProcessed), stoppingToken);

                    if (!duplicateMails.Any())
                    {
                        break;
                    }
                    //log how many duplicate mails are found
                    _logger.LogInformation("Found {DuplicateCount} potentially duplicate mails", duplicateMails.Count());

                    if (duplicateMails.Any())
                    {
                        var success = await mediator.Send(new DeleteDuplicateMailsCommand(duplicateMails), stoppingToken);

                        if (success)
                        {
                            // Progress is saved after every successful batch, so a crash loses at
                            // most the batch in flight; a failed delete keeps the count and
                            // retries the same query after ten seconds.
                            catchUpInfo.RowsProcessed = catchUpInfo.RowsProcessed + duplicateMails.Count();
                            await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(catchUpInfo));
                        }
                        else
                        {
                            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                        }
                    }
                }

                catchUpInfo.CleanupDone = true;
                File.WriteAllText(_filePath, JsonSerializer.Serialize(catchUpInfo));
                successfulRun = true;
                _logger.LogInformation("Cleanup done");
            }
            catch (Exception e)
            {
                _logger.LogWarning(
                    "Failed to run waiting 10 seconds before next run, error: {ErrorMessage}.",
                    e.Message);
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
            }
        }
    }
}
