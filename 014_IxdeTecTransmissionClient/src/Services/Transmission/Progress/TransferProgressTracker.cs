using System.Collections.Concurrent;
using IxdeTec.Client.LiveConnection;

namespace IxdeTec.Transmission.Client.Services.Transmission.Progress;

/// <summary>
/// Tracks every in-flight upload/download on the client and produces
/// point-in-time snapshots of their progress. Transfers may run
/// concurrently, so one shared tracker covers them all.
/// </summary>
public sealed class TransferProgressTracker
{
    /// <summary>
    /// This is used as a concurrent set. The byte value is never read; only the keys matter.
    /// </summary>
    private readonly ConcurrentDictionary<Transfer, byte> _transfers = new();

    /// <summary>
    /// Registers a transfer. Dispose the returned handle the moment the file
    /// task ends (success or failure) to drop it from the snapshots.
    /// </summary>
    public Transfer Start(
        TransferDirection direction,
        TransferKind kind,
        long fileId,
        ulong bytesTotal)
    {
        // Each Start call gets a fresh id, even when the file, direction and kind repeat.
        // TransferRates keys its per-transfer state on this id.
        var transfer = new Transfer(this, new TransferProgress
        {
            TransferId = Guid.NewGuid().ToString("N"),
            Direction = direction,
            Kind = kind,
            FileId = fileId,
            BytesTotal = bytesTotal
        });
        // From this point the transfer appears in Snapshot(), with BytesDone at 0 until the first
        // Report.
        _transfers[transfer] = 0;
        return transfer;
    }

    /// <summary>
    /// Point-in-time snapshot of every tracked transfer. Speed and stall
    /// state are filled in separately (<see cref="TransferRates"/>).
    /// </summary>
    public List<TransferProgress> Snapshot() => _transfers.Keys.Select(t => t.Snapshot()).ToList();

    /// <summary>Handle for one tracked transfer.</summary>
    public sealed class Transfer : IDisposable
    {
        private readonly TransferProgressTracker _tracker;
        private readonly TransferProgress _progress;
        private long _bytesDone;

        public Transfer(TransferProgressTracker tracker, TransferProgress progress)
        {
            _tracker = tracker;
            _progress = progress;
        }

        /// <summary>
        /// Reports the absolute bytes done so far - thread-safe.
        /// </summary>
        public void Report(ulong bytesDone) => Interlocked.Exchange(ref _bytesDone, (long)bytesDone);

        internal TransferProgress Snapshot()
        {
            // Each snapshot is a separate clone, so TransferRates can set speed and stall fields
            // without touching the tracked template.
            var clone = _progress.Clone();
            clone.BytesDone = (ulong)Interlocked.Read(ref _bytesDone);
            return clone;
        }

        /// <summary>
        /// Calling Dispose more than once has no further effect. A disposed transfer simply drops
        /// out of later snapshots.
        /// </summary>
        public void Dispose() => _tracker._transfers.TryRemove(this, out _);
    }
}
