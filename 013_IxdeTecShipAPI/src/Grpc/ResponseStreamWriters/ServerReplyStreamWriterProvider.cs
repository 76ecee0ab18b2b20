/*
 * Holds the current ServerReply stream and its cancellation token under a lock, so the pair is
 * read and replaced together. Set overwrites any earlier stream; Release clears the pair only when
 * given the stream currently held, so a finished call cannot clear a newer one. Before Set or
 * after Release, Get returns a null stream and a default token.
 */
using IxdeTec.Client.LiveConnection;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.API.Grpc.ResponseStreamWriters;

public class ServerReplyStreamWriterProvider : IServerStreamWriterProvider<ServerReply>
{
    private IServerStreamWriter<ServerReply> _responseStream;
    private CancellationToken _cancellationToken;

    public (IServerStreamWriter<ServerReply> Stream, CancellationToken CancellationToken) Get()
    {
        lock (_lock)
        {
            return (_responseStream, _cancellationToken);
        }
    }

    public void Set(IServerStreamWriter<ServerReply> responseStream, CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            _cancellationToken = cancellationToken;
            _responseStream = responseStream;
        }
    }

    public void Release(IServerStreamWriter<ServerReply> owner)
    {
        lock (_lock)
        {
            if (_responseStream != owner)
            {
                return;
            }
            _responseStream = null!;
            _cancellationToken = default;
        }
    }

    private readonly object _lock = new();
}
