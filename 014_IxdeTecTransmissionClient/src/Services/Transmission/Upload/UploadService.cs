/*
 * Uploads a file over gRPC in 64 KiB chunks and resumes from where the server left off.
 * UploadFileAsync asks UploadMetadataAsync how many bytes the server holds and opens a
 * client-streaming UploadInChunksV2 call. It sends an initialize message, then UploadBlobAsync
 * streams the remaining chunks. Every call carries headers from AddHeaders, and VerifyHashAsync
 * separately checks a checksum with the server.
 */
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;
using Client.Common.Serilog;
using Client.Common.Utils;
using IxdeTec.Transmission.Client.Grpc;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using Transmission.Upload;

namespace IxdeTec.Transmission.Client.Services.Transmission.Upload;

public class UploadService : IUploadService
{
    /// <summary>
    /// Size of every chunk except possibly the last; chunk index times this value gives the byte
    /// offset of that chunk.
    /// </summary>
    private const int ChunkSize = 65536;

    private readonly GrpcChannel _grpcChannel;
    private readonly IGrpcClientFactory<global::Transmission.Upload.Upload.UploadClient> _clientFactory;
    private readonly ILogger<UploadService> _logger;
    /// <summary>
    /// Read once at construction and reused for every call; when it is null, AddHeaders returns
    /// null and calls go without headers.
    /// </summary>
    private readonly Metadata? _clientRequestHeaders;

    public UploadService(IGrpcClientFactory<global::Transmission.Upload.Upload.UploadClient> clientFactory, ILogger<UploadService> logger,
        ITransmissionApiClientRequestMetadataProvider clientRequestMetadataProvider)
    {
        _clientFactory = clientFactory;
        _logger = logger;
        _clientRequestHeaders = clientRequestMetadataProvider.GetMetadata();
    }
    
    public async Task<UploadFileResult> UploadFileAsync(UploadFileRequest uploadFileRequest, CancellationToken cancellationToken, TimeSpan callDeadlineSeconds)
    {
        try
        {
            var uploadClient = await _clientFactory.GetClient();
            var metadata = AddHeaders(uploadFileRequest.UploadId);

            // The reply's Offset is the number of bytes the server already holds for this
            // UploadId, and streaming resumes from it; each deadline is now plus
            // callDeadlineSeconds at the moment the call starts.
            var alreadyUploadedBytes = await uploadClient.UploadMetadataAsync(new global::Transmission.Metadata
            {
                UploadId = uploadFileRequest.UploadId.ToString(),
                FileLength = (ulong)uploadFileRequest.Source.Length,
                ChunkSize = 65536
            }, metadata, DateTime.UtcNow.Add(callDeadlineSeconds));

            using var rpc = uploadClient.UploadInChunksV2(metadata, DateTime.UtcNow.Add(callDeadlineSeconds),
                cancellationToken);

            await rpc.RequestStream.WriteAsync(new UploadInChunksRequestV2
                {
                    InitializeUploadInChunks = new InitializeUploadInChunks
                    {
                        UploadId = uploadFileRequest.UploadId.ToString()
                    }
                },
                cancellationToken
            );

            var result = await UploadBlobAsync(uploadFileRequest, rpc, alreadyUploadedBytes.Offset, cancellationToken);

            _logger.LogInformation("[{ClassName}] Upload session for UploadId: {UploadId} completed", nameof(UploadService), uploadFileRequest.UploadId);

            // Success only when the count returned by UploadBlobAsync equals the source length.
            return ToDomain(result, uploadFileRequest.Source.Length);

         }
        catch (Exception)
        {
            // On any failure, including cancellation, the client factory is disposed before the
            // exception is rethrown.
            _clientFactory.Dispose();
            throw;      
        }
    }

    public async Task<bool> VerifyHashAsync(Guid uploadId, string checksum, TimeSpan callDeadlineSeconds)
    {
        var uploadClient = await _clientFactory.GetClient();
        var headers = AddHeaders(uploadId);
        
        var response = await uploadClient.VerifyHashAsync(
            new VerifyHashRequest
            {
                UploadId = uploadId.ToString(),
                Hash = checksum
            }, headers, DateTime.UtcNow.Add(callDeadlineSeconds));

        _logger.LogInformation("[{ClassName}] Verification result for UploadId: {UploadId} is {VerificationResult}", nameof(UploadService), uploadId, response.Success);

        return response.Success;
    }

    private async Task<ulong> UploadBlobAsync(UploadFileRequest uploadFileRequest, AsyncClientStreamingCall<UploadInChunksRequestV2, UploadInChunksReply> rpc, ulong alreadyUploadedBytesCount, CancellationToken cancellationToken)
    {
        var stream = uploadFileRequest.Source;
        var buffer = new Memory<byte>(new byte[ChunkSize]);
        var last = false;
        
        uploadFileRequest.Progress?.Report(alreadyUploadedBytesCount);
       
        while (!last)
        {
            // Stops once the count equals the stream length: for a 150000-byte file from offset 0,
            // the counts go 65536, 131072, then 150000 after an 18928-byte last chunk.
            if(ResponseConcernsLastChunk(stream.Length, (long)alreadyUploadedBytesCount))
            {
                last = true;
                continue;
            }
            
            // Integer division moves a resume back to the start of its chunk: with an offset of
            // 100000, index is 1 and the stream is positioned at 65536, so the whole second chunk
            // is sent again.
            var index = alreadyUploadedBytesCount / ChunkSize;
            stream.Position = (long)index * ChunkSize;
            
            var read = await stream.ReadAsync(buffer, cancellationToken);
            if (read <= 0)
            {
                last = true;
                continue;
            }

            var chunk = new global::Transmission.ChunkData
            {
                // UnsafeWrap wraps the buffer without copying; the buffer is reused, and the write
                // is awaited before the next ReadAsync refills it.
                Bytes = Google.Protobuf.UnsafeByteOperations.UnsafeWrap(buffer[..read]),
                Index = index
            };

            _logger.LogUploadedChunkInfo(nameof(UploadService), chunk.Index.ToString(), uploadFileRequest.UploadId.ToString());
            await rpc.RequestStream.WriteAsync(new UploadInChunksRequestV2 { ChunkData = chunk }, cancellationToken);
            // The count is the chunk start plus the bytes read, so after a mid-chunk resume it
            // matches the true position.
            alreadyUploadedBytesCount = index * ChunkSize + (ulong)read;
            uploadFileRequest.Progress?.Report(alreadyUploadedBytesCount);
        }

        // The request stream is completed before the response is awaited; the returned byte count,
        // not the reply, decides the result.
        await rpc.RequestStream.CompleteAsync();
        var result = await rpc.ResponseAsync;
        return alreadyUploadedBytesCount;
    }
    
    private static bool ResponseConcernsLastChunk(long bytesToUploadCount, long alreadyUploadedBytesCount) => alreadyUploadedBytesCount == bytesToUploadCount;
    private static UploadFileResult ToDomain(ulong alreadyUploadedBytesCount, long fileSize) => WholeFileUploaded(alreadyUploadedBytesCount, fileSize) ? UploadFileResult.Success() : UploadFileResult.Failure();
    
    private static bool WholeFileUploaded(ulong alreadyUploadedBytesCount, long fileSize) => (long)alreadyUploadedBytesCount == fileSize;

    /// <summary>
    /// Copies the provider's entries, then adds upload-id and hardware-id only where the provider
    /// did not already set them.
    /// </summary>
    private Metadata? AddHeaders(Guid uploadId)
    {
        var metadata = new Metadata();

        if (_clientRequestHeaders != null)
        {
            foreach (var entry in _clientRequestHeaders)
            {
                metadata.Add(entry);
            }
        }
        else
        {
            return null;
        }

        if (metadata.Get("upload-id") == null)
        {
            metadata.Add("upload-id", uploadId.ToString());
        }

        if (metadata.Get("hardware-id") == null)
        {
            metadata.Add("hardware-id", HardwareHelper.GetHardwareId());
        }

        return metadata;
    }
}
