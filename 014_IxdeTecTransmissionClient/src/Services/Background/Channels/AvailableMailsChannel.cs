/*
 * Holds files waiting for upload and keeps at most one pending entry per ShipApiFileId.
 * EnqueueAsync checks and records the file in _uniqueTasks under a lock before writing it to the
 * bounded channel. A file stays listed until RemoveWorkItem is called for it, which the upload
 * worker does after handling the file, not when it is dequeued.
 */
using System.Threading.Channels;
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

namespace IxdeTec.Transmission.Client.Services.Background.Channels;

public class AvailableMailsChannel : IAvailableMailsChannel
{
    private readonly Channel<FileToUpload> _queue;
    private readonly List<FileToUpload> _uniqueTasks;

    public AvailableMailsChannel()
    {
        // Capacity is 1,000,000. When the channel is full, a write drops the newest item already
        // queued instead of waiting, so EnqueueAsync never blocks on a full channel.
        var options = new BoundedChannelOptions(1000000)
        {
            FullMode = BoundedChannelFullMode.DropNewest
        };
        _queue = Channel.CreateBounded<FileToUpload>(options);
        _uniqueTasks = [];
    }

    public async ValueTask EnqueueAsync(FileToUpload fileToUpload)
    {
        ArgumentNullException.ThrowIfNull(fileToUpload);

        lock (_uniqueTasks)
        {
            // Matches on ShipApiFileId, so a second FileToUpload object for the same file is
            // ignored while the first is still listed.
            if (_uniqueTasks.Any(x => x.FileToUploadRecord.ShipApiFileId == fileToUpload.FileToUploadRecord.ShipApiFileId))
            {
                return;
            }

            _uniqueTasks.Add(fileToUpload);
        }

        await _queue.Writer.WriteAsync(fileToUpload);
    }

    public async ValueTask<FileToUpload> DequeueAsync(CancellationToken cancellationToken)
    {
        var workItem = await _queue.Reader.ReadAsync(cancellationToken);
        return workItem;
    }

    public void RemoveWorkItem(FileToUpload fileToUpload)
    {
        lock (_uniqueTasks)
        {
            _uniqueTasks.Remove(fileToUpload);
        }
    }

    public bool IsEmpty()
    {
        return _queue.Reader.Count == 0;
    }

    public ValueTask<bool> WaitForAnyElementAsync(CancellationToken cancellationToken)
    {
        return _queue.Reader.WaitToReadAsync(cancellationToken);
    }
}
