/*
 * Supplies the gRPC Metadata headers to attach to transmission API requests.
 */
using Grpc.Core;

namespace IxdeTec.Transmission.Client.Grpc;

public interface ITransmissionApiClientRequestMetadataProvider
{
    Metadata GetMetadata();
}
