namespace IxdeTec.Ship.API.Grpc.ResponseStreamWriters;

using System.Threading;
using IxdeTec.Client.LiveConnection;
using global::Grpc.Core;

/// <summary>
/// Holds one response stream for one client at a time; Release clears it only when the caller still
/// owns it.
/// </summary>
public interface IServerStreamWriterProvider<TResponse>
{
    (IServerStreamWriter<TResponse> Stream, CancellationToken CancellationToken) Get();

    /// <summary>
    /// Sets the provider's IServerStreamWriter that is used to communicate updates to the client.
    /// </summary>
    /// <param name="responseStream">The responseStream writer with which to set the current IServerStreamWriter</param>
    /// <param name="cancellationToken">The client's Cancellation Token</param>
    void Set(IServerStreamWriter<TResponse> responseStream, CancellationToken cancellationToken);

    /// <summary>
    /// Clears the IServerStreamWriter that is used to communicate updates to the client, but only if the argument owner owns the stream.
    /// Releasing is necessary to ensure IServerStreamWriters are not simply overwritten when a new client is connected,
    /// as it may lead to producers acting irresponsibly.
    /// </summary>
    /// <param name="owner">The IServerStreamWriter that wants to release ownership of the response stream.</param>
    void Release(IServerStreamWriter<TResponse> owner);
}
