/*
 * Contract for supplying a gRPC client of type T asynchronously, plus disposal.
 */
using Grpc.Core;

namespace IxdeTec.Transmission.Client.Grpc;

public interface IGrpcClientFactory<T> where T : ClientBase
{
    Task<T> GetClient();
    void Dispose();
}
