/*
 * Forwards progress values from a timed progress reporter to a Push response stream until Stop is
 * called or the caller's token is canceled.
 */
using Garrato.BlobStore.Grpc;
using Garrato.BlobStore.ProgressReporting;
using Grpc.Core;

namespace Garrato.BlobStore.Client.Service.Grpc;

public class ProgressReporter : IDisposable
{
    private readonly TimedProgressReporter _progressReporter;
    private CancellationTokenSource _ctx = new();

    public ProgressReporter(IProgressReporting progress) => _progressReporter = new(progress);

    public async Task Start(IServerStreamWriter<PushResponse> responseStream, CancellationToken cancellationToken)
    {
        var localCts = CancellationTokenSource.CreateLinkedTokenSource(_ctx.Token, cancellationToken);
        await foreach (var cursor in _progressReporter.Read(localCts.Token))
        {
            // TotalBytes is always sent as 0; only BytesTransferred changes between messages.
            await responseStream.WriteAsync(new PushResponse
            {
                SyncProgress = new SyncOperationProgress
                {
                    TotalBytes = 0,
                    BytesTransferred = cursor
                }
            }, cancellationToken);
        }
    }

    public void Stop()
    {
        // Cancelling first ends the read loop in Start before the reporter is stopped and
        // disposed.
        _ctx.Cancel();
        _progressReporter.Stop();
        _progressReporter.Dispose();
    }

    public void Dispose() => _progressReporter.Dispose();
}
