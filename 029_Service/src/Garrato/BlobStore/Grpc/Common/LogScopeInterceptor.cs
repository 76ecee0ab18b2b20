/*
 * A gRPC server interceptor wraps all four call shapes (unary, client-streaming, server-streaming
 * and duplex) in a logger scope that holds the method name and a correlation id. Loggers that
 * honour scopes therefore tag every entry written during the handler with both. Each override
 * opens the scope, awaits the next handler, and disposes the scope when that handler finishes or
 * throws. When the header is missing or cannot be parsed, GetCorrelationId makes a fresh Guid on
 * each call, so the id in the logs is one the client never sent.
 */
using Grpc.Core;
using Grpc.Core.Interceptors;

namespace Garrato.BlobStore.Grpc.Common;

/// <summary>
/// Opens a logger scope carrying the called method and the correlation id around every call.
/// </summary>
public sealed class LogScopeInterceptor(ILogger<LogScopeInterceptor> logger) : Interceptor
{
    private IDisposable BeginScope(ServerCallContext context) =>
        logger.BeginScope(new Dictionary<string, object>
        {
            ["GrpcMethod"] = context.Method,
            ["CorrelationId"] = context.GetCorrelationId()
        });

    public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(TRequest request,
        ServerCallContext context, UnaryServerMethod<TRequest, TResponse> continuation)
    {
        using var _ = BeginScope(context);
        // The await keeps the method running until the handler completes, so the scope closes only
        // after the whole call. Returning the task without awaiting it would dispose the scope
        // before any streaming had finished.
        return await continuation(request, context);
    }

    public override async Task<TResponse> ClientStreamingServerHandler<TRequest, TResponse>(
        IAsyncStreamReader<TRequest> requestStream, ServerCallContext context,
        ClientStreamingServerMethod<TRequest, TResponse> continuation)
    {
        using var _ = BeginScope(context);
        return await continuation(requestStream, context);
    }

    public override async Task ServerStreamingServerHandler<TRequest, TResponse>(TRequest request,
        IServerStreamWriter<TResponse> responseStream, ServerCallContext context,
        ServerStreamingServerMethod<TRequest, TResponse> continuation)
    {
        using var _ = BeginScope(context);
        await continuation(request, responseStream, context);
    }

    public override async Task DuplexStreamingServerHandler<TRequest, TResponse>(
        IAsyncStreamReader<TRequest> requestStream, IServerStreamWriter<TResponse> responseStream,
        ServerCallContext context, DuplexStreamingServerMethod<TRequest, TResponse> continuation)
    {
        using var _ = BeginScope(context);
        await continuation(requestStream, responseStream, context);
    }
}
