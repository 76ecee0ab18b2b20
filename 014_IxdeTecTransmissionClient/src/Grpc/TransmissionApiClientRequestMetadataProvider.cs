/*
 * Builds the per-call gRPC metadata for transmission API requests from ClientCompressionOptions,
 * adding the request encoding header only when an algorithm is configured.
 */
namespace IxdeTec.Transmission.Client.Grpc;

using IxdeTec.Transmission.Client.Configurations;
using Microsoft.Extensions.Options;

public class TransmissionApiClientRequestMetadataProvider : ITransmissionApiClientRequestMetadataProvider
{
    /// <summary>
    /// grpc-dotnet reads this header to choose the compression algorithm for the request message
    /// and does not send it on the wire.
    /// </summary>
    private const string _encodingHeader = "grpc-internal-encoding-request";
    private readonly ClientCompressionOptions _compressionOptions;

    public TransmissionApiClientRequestMetadataProvider(IOptions<ClientCompressionOptions> compressionOptions)
    {
        _compressionOptions = compressionOptions.Value;
    }

    public global::Grpc.Core.Metadata GetMetadata()
    {
        var metadata = new global::Grpc.Core.Metadata();
        
        if (_compressionOptions.RequestCompressionAlgorithm != null)
        {
            metadata.Add(_encodingHeader, _compressionOptions.RequestCompressionAlgorithm);
        }

        return metadata;
    }
}
