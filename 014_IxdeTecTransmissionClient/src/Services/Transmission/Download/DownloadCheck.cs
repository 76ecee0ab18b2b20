/*
 * Runs one download check in a new dependency-injection scope, first initializing the database and
 * then executing the download. It reports the finished check to the status reporter and writes
 * activity entries for what was received. A sync request sets a flag that the next run consumes.
 */
namespace IxdeTec.Transmission.Client.Services.Transmission.Download;

public sealed class DownloadCheck
{
    private readonly IServiceProvider _serviceProvider;
    private readonly Icm.IcmActivityLog _activityLog;
    private readonly Icm.IcmStatusReporter _status;

    private int _syncRequested;

    public DownloadCheck(IServiceProvider serviceProvider, Icm.IcmActivityLog activityLog, Icm.IcmStatusReporter status)
    {
        _serviceProvider = serviceProvider;
        _activityLog = activityLog;
        _status = status;
    }

    public async Task RequestSyncAsync(string requestedBy)
    {
        await _status.SyncRequestedAsync(requestedBy);
        // The flag is set only after the status report completes. The next RunAsync call picks it
        // up.
        Volatile.Write(ref _syncRequested, 1);
    }

    public async ValueTask RunAsync(CancellationToken cancellationToken)
    {
        // Exchange reads and clears the flag atomically, so each request marks exactly one run as
        // a sync.
        bool sync = Interlocked.Exchange(ref _syncRequested, 0) == 1;
        (int MailsReceived, int SettingsReceived)? received = null;
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var services = scope.ServiceProvider;
            await services.GetRequiredService<Initialization.Db.IDbInitializationService>().InitializeAsync();
            received = await services.GetRequiredService<IDownloadExecutor>().ExecuteAsync(cancellationToken);
        }
        finally
        {
            // This runs even when an earlier step throws. In that case the mail count is null, and
            // the exception still propagates after the report.
            await _status.CheckFinishedAsync(sync, received?.MailsReceived);
        }

        (int MailsReceived, int SettingsReceived) result;
        // A null result means nothing was received, so no activity entries are written.
        if (received.HasValue) {
            result = received.GetValueOrDefault();
        } else {
            return;
        }

        if (sync)
            await _activityLog.AddAsync("CheckCompleted", "Checked Garrato Cloud");
        // Each count produces a message in singular or plural form, for example "Received 1 mail"
        // or "Received 4 mails".
        if (result.MailsReceived > 0)
            await _activityLog.AddAsync("MailReceived", result.MailsReceived == 1
                ? "Received 1 mail"
                : $"Received {result.MailsReceived} mails");
        if (result.SettingsReceived > 0)
            await _activityLog.AddAsync("SettingsReceived", "Received settings update", result.SettingsReceived == 1
                ? "1 file"
                : $"{result.SettingsReceived} files");
    }
}
