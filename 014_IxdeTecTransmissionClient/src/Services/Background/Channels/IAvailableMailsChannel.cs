/*
 * Contract for a queue of FileToUpload items. Producers enqueue, and a consumer dequeues or waits
 * for an element; items can also be removed, and the queue can be checked for emptiness.
 */
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;
using IxdeTec.Transmission.Client.Services.Background.Queues;

namespace IxdeTec.Transmission.Client.Services.Background.Channels;

public interface IAvailableMailsChannel
{
    ValueTask<FileToUpload> DequeueAsync(CancellationToken cancellationToken);
    ValueTask EnqueueAsync(FileToUpload fileToUpload);
    void RemoveWorkItem(FileToUpload fileToUpload);
    bool IsEmpty();
    ValueTask<bool> WaitForAnyElementAsync(CancellationToken cancellationToken);
}
