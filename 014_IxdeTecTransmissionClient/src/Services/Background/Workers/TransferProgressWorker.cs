/*
 * Every two seconds, takes a snapshot of transfer progress, updates the tracked rates, and reports
 * the current transfers to the status reporter. For each transfer that TransferRates reports as
 * stalled, it first writes a problem entry to the activity log. The stall detection itself and the
 * rate state live in the single TransferRates instance, which persists across passes. Like the
 * other protocol-dependent workers, it runs only under the new transmission protocol.
 */
using System.Runtime.CompilerServices;
using IxdeTec.Client.LiveConnection;
using IxdeTec.Transmission.Client.Services.Background.Queues;
using IxdeTec.Transmission.Client.Services.Icm;
using IxdeTec.Transmission.Client.Services.Transmission.Progress;

namespace IxdeTec.Transmission.Client.Services.Background.Workers;

public class TransferProgressWorker : TransmissionProtocolDependantService
{
    private static readonly TimeSpan ExecutionInterval = TimeSpan.FromSeconds(2);

    private TransferProgressTracker _tracker;
    private IcmStatusReporter _status;
    private IcmActivityLog _activityLog;
    private IBackgroundTaskQueue _taskQueue;
    /// <summary>
    /// This object is created once per worker and reused on every pass, so its state accumulates
    /// between snapshots.
    /// </summary>
    private readonly TransferRates _rates;
    
    public TransferProgressWorker(
        IServiceProvider serviceProvider,
        TransferProgressTracker tracker,
        IcmStatusReporter status,
        IcmActivityLog activityLog,
        IBackgroundTaskQueue taskQueue,
        ILogger<TransferProgressWorker> logger) : base(serviceProvider, logger)
    {
        _tracker = tracker;
        _status = status;
        _activityLog = activityLog;
        _taskQueue = taskQueue;
        _rates = new TransferRates();
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        var logicExecutor = new WorkerLogicExecutor(
            configuration: new WorkerLogicExecutorConfiguration(ExecutionInterval, cancellationToken),
            taskQueue: _taskQueue,
            logger: Logger);

        await logicExecutor.ExecuteAsync(DoWorkAsync);
    }

    private async Task DoWorkAsync(CancellationToken cancellationToken)
    {
        // Environment.TickCount64 is a monotonic millisecond count, so elapsed time between passes
        // does not depend on wall-clock changes.
        var (current, stalled) = _rates.Update(_tracker.Snapshot(), Environment.TickCount64);

        foreach (var transfer in stalled)
        {
            // When the total is unknown (zero), only the bytes done are shown.
            var progress = transfer.BytesTotal > 0
                ? $"{FormatBytes(transfer.BytesDone)} of {FormatBytes(transfer.BytesTotal)}"
                : FormatBytes(transfer.BytesDone);
            
            await _activityLog.AddAsync(
                type: "TransferStalled",
                message: $"{TransferName(transfer)} stalled",
                detail: $"No progress for 1 min at {progress}",
                isProblem: true);
        }
        
        // The status update is sent after the stall entries are logged, even when nothing stalled.
        await _status.TransfersChangedAsync(current);
    }

    private static string TransferName(TransferProgress transfer)
    {
        // Any direction other than Upload reads as receiving, and any kind other than Mail reads
        // as a settings update.
        var verb = transfer.Direction == TransferDirection.Upload ? "Sending " : "Receiving ";
        var noun = transfer.Kind == TransferKind.Mail ? "mail" : "settings update";
        return verb + noun;
    }

    private static string FormatBytes(ulong bytes)
    {
        // Decimal units are used. For example, 1,500,000 becomes "1.5 MB" and 2,000,000 becomes "2
        // MB"; invariant formatting keeps the dot as separator.
        if (bytes >= 1_000_000)
        {
            return FormattableString.Invariant($"{bytes / 1_000_000.0:0.#} MB");
        }

        // Integer division rounds down with a floor of 1, so 999 or even 0 bytes shows as "1 kB",
        // and 45,600 shows as "45 kB".
        return FormattableString.Invariant($"{Math.Max(1ul, bytes / 1000)} kB");
    }
}
