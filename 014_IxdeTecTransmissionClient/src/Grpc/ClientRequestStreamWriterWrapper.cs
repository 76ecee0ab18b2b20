/*
 * Serializes writes of ClientRequest messages onto a gRPC request stream that is attached later
 * with Set and detached with Release. Writes made while no stream is attached do nothing. Every
 * failure, including cancellation, is logged as a warning and swallowed instead of being thrown to
 * the caller.
 */
using IxdeTec.Client.LiveConnection;
using Client.Common.Grpc;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Transmission.Client.Grpc;

public class ClientRequestStreamWriterWrapper : IClientStreamWriterWrapper<ClientRequest>
{
    private IClientStreamWriter<ClientRequest>? _requestStream;
    private CancellationToken _cancellationToken;
    /// <summary>
    /// Has a count of one, so only one WriteAsync reaches the stream at a time, because a gRPC
    /// stream writer rejects a new write while an earlier one is still pending.
    /// </summary>
    private readonly SemaphoreSlim _semaphore;
    private readonly ILogger<ClientRequestStreamWriterWrapper> _logger;

    public ClientRequestStreamWriterWrapper(ILogger<ClientRequestStreamWriterWrapper> logger)
    {
        _semaphore = new SemaphoreSlim(1);
        _logger = logger;
    }

    public void Set(IClientStreamWriter<ClientRequest> requestStream, CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;
        _requestStream = requestStream;
    }

    public void Release()
    {
        _requestStream = null;
        _cancellationToken = default;
    }

    public async Task WriteAsync(ClientRequest message, CancellationToken cancellationToken)
    {
        var acquired = false;
        try
        {
            await _semaphore.WaitAsync(cancellationToken);
            // Set only after WaitAsync succeeds, so the finally block never releases a slot this
            // call did not take, for example when the caller's token is cancelled while waiting.
            acquired = true;

            if (_requestStream is not null)
            {
                // The linked token cancels the write when either the token given to Set or the
                // caller's token is cancelled.
                using var mergedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, cancellationToken);
                await _requestStream.WriteAsync(message, mergedCancellationToken.Token);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[{ClassName}] Exception thrown: {Exception}", nameof(ClientRequestStreamWriterWrapper), ex);
        }
        finally
        {
            if (acquired)
            {
                _semaphore.Release();
            }
        }
    }
}
