using Grpc.Core;

namespace Garrato.BlobStore.Grpc.Common;

public static class ServerCallContextExtensions
{
    /// <summary>
    /// The X-Correlation-Id header the clients send; a missing or unreadable one gets a new id.
    /// </summary>
    public static Guid GetCorrelationId(this ServerCallContext context)
    {
        var value = context.RequestHeaders.GetValue(Constants.Headers.CorrelationId.ToLowerInvariant());
        return Guid.TryParse(value, out var correlationId) ? correlationId : Guid.NewGuid();
    }
}
