/*
 * Wraps a gRPC server stream writer so concurrent callers write one message at a time, as the
 * underlying stream allows only one pending write. A one-slot semaphore queues writers; the
 * caller's token cancels only the wait for the lock, never a write already started, which always
 * gets CancellationToken.None.
 */
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;

namespace IxdeTec.Ship.API.Grpc.ResponseStreamWriters;

public sealed class SerializedServerStreamWriter<T> : IServerStreamWriter<T>
{
    private readonly IServerStreamWriter<T> _inner;
    private readonly SemaphoreSlim _writeLock;

    public SerializedServerStreamWriter(IServerStreamWriter<T> inner)
    {
        _inner = inner;
        _writeLock = new SemaphoreSlim(1, 1);
    }

    public WriteOptions WriteOptions
    {
        get => _inner.WriteOptions;
        set => _inner.WriteOptions = value;
    }

    public Task WriteAsync(T message) => WriteAsync(message, CancellationToken.None);

    public async Task WriteAsync(T message, CancellationToken cancellationToken)
    {
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await _inner.WriteAsync(message, CancellationToken.None);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
