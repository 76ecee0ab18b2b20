using Grpc.Core;

namespace Client.Common.Grpc;

/// <summary>
/// Redirects to underlying clientStreamWriter.
/// </summary>
/// <typeparam name="TRequest">Type of the request messages.</typeparam>
public interface IClientStreamWriterWrapper<TRequest>
{
    /// <summary>
    /// Binds the underlying stream and token; Release unbinds it, and WriteAsync forwards a message
    /// to the bound stream.
    /// </summary>
    void Set(IClientStreamWriter<TRequest> responseStream, CancellationToken cancellationToken);
    void Release();
    Task WriteAsync(TRequest message, CancellationToken cancellationToken);
}
