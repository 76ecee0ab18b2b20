/*
 * Logs exceptions that escape unary and server-streaming gRPC handlers, tagged with the full
 * method name, then rethrows them so the gRPC runtime still sets the call's status.
 * Client-streaming and duplex calls pass through the base Interceptor without logging.
 */
using Grpc.Core;
using Grpc.Core.Interceptors;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.API.Grpc.Interceptors;

public class GrpcErrorLoggingInterceptor : Interceptor
{
    private readonly ILogger<GrpcErrorLoggingInterceptor> _logger;

    public GrpcErrorLoggingInterceptor(ILogger<GrpcErrorLoggingInterceptor> logger)
    {
        _logger = logger;
    }

    public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
        TRequest request,
        ServerCallContext context,
        UnaryServerMethod<TRequest, TResponse> continuation)
    {
        try
        {
            return await continuation(request, context);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception in gRPC call: {Method}", context.Method);
            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    public override async Task ServerStreamingServerHandler<TRequest, TResponse>(
        TRequest request,
        IServerStreamWriter<TResponse> responseStream,
        ServerCallContext context,
        ServerStreamingServerMethod<TRequest, TResponse> continuation)
    {
        try
        {
            await continuation(request, responseStream, context);
        }
        catch (Exception ex)
        {
            // Failures while writing to responseStream mid-stream land here too, possibly after
            // some messages were already sent.
            _logger.LogError(ex, "Unhandled exception in gRPC streaming call: {Method}", context.Method);
            throw;
        }
    }
}
