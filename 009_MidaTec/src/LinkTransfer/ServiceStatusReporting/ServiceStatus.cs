/*
 * Keeps in-memory counts of transfer tasks and reports them once a minute through an injected
 * status service. ServiceStatus is shared state: callers use AddPendingTransferTask when a task is
 * queued and AddSentTransferTask when it goes out, which moves one unit from pending to sent.
 * ServiceStatusHostedService copies both counts into a ServiceStatusReport and hands it to
 * IServiceStatusService. It then prunes sent timestamps older than ReportingCutoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json.Serialization;
using LanvoTec.Services.ServiceStatus;
using Microsoft.Extensions.DependencyInjection;

namespace LinkTransfer.ServiceStatusReporting;

public class ServiceStatus
{
    /// <summary>
    /// Counts only timestamps younger than ReportingCutoff; with the default 10 minutes, entries
    /// from 2 and 12 minutes ago give 1.
    /// </summary>
    public long NumberOfSentTransferTasks => _sentTransferTasks.Count(added => DateTime.UtcNow - added < ReportingCutoff);
    public long NumberOfPendingTransferTasks => _numberOfPendingTransferTasks;
    public TimeSpan ReportingCutoff { get; set; }
    private List<DateTime> _sentTransferTasks = new();
    private int _numberOfPendingTransferTasks;
    public ServiceStatus()
    {
        ReportingCutoff = TimeSpan.FromMinutes(10);
    }

    public void AddSentTransferTask()
    {
        _sentTransferTasks.Add(DateTime.UtcNow);
        // A sent task is no longer pending, so the pending counter drops by one here as well.
        Interlocked.Decrement(ref _numberOfPendingTransferTasks);
    }

    public void AddPendingTransferTask()
    {
        Interlocked.Increment(ref _numberOfPendingTransferTasks);
    }

    public void ClearSentTransferTasks()
    {
        // Replaces the list with the entries still inside the cutoff, so old timestamps do not
        // pile up between reports.
        _sentTransferTasks = _sentTransferTasks.Where(added => DateTime.UtcNow - added < ReportingCutoff).ToList();
    }
}

public class ServiceStatusHostedService : BackgroundService
{
    private readonly ServiceStatus _serviceStatus;
    private readonly IServiceProvider _services;
    private readonly ILogger<ServiceStatusHostedService> _logger;
    public ServiceStatusHostedService(ServiceStatus serviceStatus, IServiceProvider serviceProvider, ILogger<ServiceStatusHostedService> logger)
    {
        _serviceStatus = serviceStatus;
        _services = serviceProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await ReportServiceStatus(stoppingToken);
                _serviceStatus.ClearSentTransferTasks();
                await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                // Errors are logged and the loop goes on; once stopping is requested the
                // exception, including the cancelled delay, leaves ExecuteAsync.
                _logger.LogWarning("Failed to send status report: {ErrorMessage}", exception.Message);
            }
        }
    }

    private async Task ReportServiceStatus(CancellationToken cancellationToken)
    {
        var logEntry = new ServiceStatusReport
        {
            NumberOfPendingTransferTasks = _serviceStatus.NumberOfPendingTransferTasks,
            NumberOfSentTransferTasks = _serviceStatus.NumberOfSentTransferTasks,
        };

        using (var scope = _services.CreateScope())
        {
            // Resolved from a fresh scope for each report, so a scoped registration can serve this
            // long-lived service; the scope is disposed right after sending.
            var serviceStatus = scope.ServiceProvider.GetRequiredService<IServiceStatusService<ServiceStatusReport>>();
            await serviceStatus.ReportServiceStatus(logEntry, cancellationToken);
        }
    }
}
public class ServiceStatusReport
{
    /// <summary>
    /// These property names, spaces included, are the keys the serialized report carries.
    /// </summary>
    [JsonPropertyName("Number of sent transfer tasks")]
    public long NumberOfSentTransferTasks { get; set; }
    [JsonPropertyName("Number of pending transfer tasks")]
    public long NumberOfPendingTransferTasks { get; set; }
}
