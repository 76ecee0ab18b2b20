// The shore transmission contracts' Brotli message compression ("br"), written from 014's channel
// setup (Grpc/GrpcClientFactory.cs, Extensions/ServiceCollectionExtensions.cs).
using System.IO.Compression;
using Grpc.Net.Compression;

namespace Transmission.Shared.Compression;

/// <summary>
/// Lets gRPC compress and decompress messages with the "br" encoding through BrotliStream.
/// leaveOpen keeps the underlying stream open after the Brotli stream is disposed, so the transport
/// can go on using it.
/// </summary>
public sealed class BrotliCompressionProvider : ICompressionProvider
{
    private readonly CompressionLevel _compressionLevel;

    public BrotliCompressionProvider(CompressionLevel compressionLevel = CompressionLevel.Fastest)
    {
        _compressionLevel = compressionLevel;
    }

    public string EncodingName => "br";

    /// <summary>
    /// A level passed per call wins; otherwise the constructor's level is used, Fastest by default.
    /// </summary>
    public Stream CreateCompressionStream(Stream stream, CompressionLevel? compressionLevel)
        => new BrotliStream(stream, compressionLevel ?? _compressionLevel, leaveOpen: true);

    public Stream CreateDecompressionStream(Stream stream)
        => new BrotliStream(stream, CompressionMode.Decompress, leaveOpen: true);
}
