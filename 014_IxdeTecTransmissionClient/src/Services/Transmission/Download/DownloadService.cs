/*
 * Talks to the transmission download service over gRPC through a client factory. It lists the
 * files waiting for download, streams one file to disk, and checks a finished file's hash with the
 * server. A download resumes from the length of the file already on disk, and each received chunk
 * passes through a Pipe that a concurrent file writer drains. On any exception the public methods
 * dispose the client factory and rethrow.
 */
using System.IO.Pipelines;
using Client.Common.Extensions;
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.Db;
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;
using IxdeTec.Transmission.Client.Grpc;
using IxdeTec.Transmission.Client.Services.Checksum;
using IxdeTec.Transmission.Client.Services.Files;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Options;
using DownloadClient = Transmission.Download.Download.DownloadClient;

namespace IxdeTec.Transmission.Client.Services.Transmission.Download;

public class DownloadService : IDownloadService
{
    private readonly IGrpcClientFactory<DownloadClient> _clientFactory;
    private readonly IFileHelper _fileHelper;
    private readonly DownloadFilesOptions _downloadFilesOptions;
    private readonly Metadata _clientRequestHeaders;
    private readonly ILogger<DownloadService> _logger;
    private readonly TimeSpan _callDeadlineSeconds;

    public DownloadService(
        IGrpcClientFactory<DownloadClient> clientFactory,
        IFileHelper fileHelper,
        IOptions<DownloadFilesOptions> downloadFilesOptions,
        IOptions<TransmissionOptions> transmissionOptions,
        ITransmissionApiClientRequestMetadataProvider clientRequestMetadataProvider,
        ILogger<DownloadService> logger
    )
    {
        _clientFactory = clientFactory;
        _fileHelper = fileHelper;
        _downloadFilesOptions = downloadFilesOptions.Value;
        // Captured once at construction and reused for every call; AddHeaders copies it, so
        // per-file entries never land in this shared instance.
        _clientRequestHeaders = clientRequestMetadataProvider.GetMetadata();
        _logger = logger;
        _callDeadlineSeconds =
            TimeSpan.FromSeconds(transmissionOptions.Value?.GrpcCallDeadlineSeconds ?? 600); // 10 minutes
    }

    public async Task<(IEnumerable<ReplicationFile> Replications, IEnumerable<MailFile> Mails)> GetAvailableFilesAsync(
        CancellationToken cancellationToken
    )
    {
        try
        {
            _logger.LogInformation("[{ClassName}] Getting available files", nameof(DownloadService));
            var client = await _clientFactory.GetClient();
            var clientCallResult = client.GetAvailableMessages(new Empty(), _clientRequestHeaders,
                DateTime.UtcNow.Add(_callDeadlineSeconds), cancellationToken);
            // The stream is awaited once here, and the resulting sequence is then enumerated three
            // times below: once to count it and once for each filter.
            var replies = await clientCallResult.ResponseStream.ReadAllAsync(cancellationToken).ToEnumerable();
            _logger.LogInformation("[{ClassName}] Successfully fetched available files, Count: {Count}",
                nameof(DownloadService), replies.Count());
            // Replies whose oneof case is neither Replication nor Mail are dropped. Both results
            // are deferred LINQ queries, so the mapping runs each time the caller enumerates them.
            var replications = replies.Where(x => x.MessageCase == global::Transmission.Download.GetAvailableMessagesReply.MessageOneofCase.Replication)
                .Select(ToReplicationFile);
            var mails = replies.Where(x => x.MessageCase == global::Transmission.Download.GetAvailableMessagesReply.MessageOneofCase.Mail)
                .Select(ToMailFile);
            return (replications, mails);
        }
        catch (Exception)
        {
            // Any failure, cancellation included, disposes the factory, and the exception is then
            // rethrown with its original stack.
            _clientFactory.Dispose();
            throw;
        }
    }

    public async Task DownloadFileAsync(DownloadFileRequest request, CancellationToken cancellationToken)
    {
        var client = await _clientFactory.GetClient();
        var downloadChunkSize = _downloadFilesOptions.DownloadChunkSize;
        // The writer pauses once 2,097,152 bytes are buffered and not yet consumed, and resumes
        // when the backlog drops below 524,288 bytes.
        var pipeOptions = new PipeOptions(pauseWriterThreshold: 2 * (long)1024 * 1024,
            resumeWriterThreshold: (long)1024 * 512); // Increase the threshold to 2MB
        var pipe = new Pipe(pipeOptions);
        var transmissionFile = request.File;
        var filePath = _downloadFilesOptions.GetFilePath(transmissionFile.FileStorageId);
        var headers = AddHeaders(transmissionFile);

        try
        {
            // The length already on disk is the resume offset: with 3,000,000 bytes present, the
            // request asks the server to start at offset 3,000,000, and progress starts there too.
            var currentPosition = _fileHelper.GetFileLength(filePath);
            var bytesReceived = currentPosition;
            // Reporting before any chunk arrives lets a listener show the resumed size at once.
            request.Progress?.Report(bytesReceived);
            _logger.LogInformation("[{ClassName}] Starting fetching file, offset: {CurrentPosition}, carrierId: {CarrierId}",
                nameof(DownloadService), currentPosition, request.CarrierId);
            // The configured chunk size is sent with the request and is also handed to the file
            // writer below.
            var clientCallResult = client.DownloadInChunks(ToDownloadInChunksRequest(transmissionFile, request.CarrierId, currentPosition, (ulong)downloadChunkSize),
                headers, DateTime.UtcNow.Add(_callDeadlineSeconds), cancellationToken);
            // Started before the stream is read, so the pipe is drained while chunks arrive; the
            // task yields the byte count that is logged at the end.
            var writeToFileTask = _fileHelper.WriteToFile(pipe.Reader, filePath, downloadChunkSize, cancellationToken);
            await foreach (var reply in clientCallResult.ResponseStream.ReadAllAsync(cancellationToken))
            {
                _logger.LogDebug("[{ClassName}] Fetched chunk index: {ChunkIndex}", nameof(DownloadService),
                    reply.ChunkData.Index);
                // Each chunk's bytes go through a Stream wrapper over the pipe writer, and the
                // writer task on the other end persists them.
                reply.ChunkData.Bytes.WriteTo(pipe.Writer.AsStream());
                // Progress adds each chunk's length to the running total, e.g. 3,000,000 plus a
                // 1,048,576-byte chunk reports 4,048,576.
                bytesReceived += (ulong)reply.ChunkData.Bytes.Length;
                request.Progress?.Report(bytesReceived);
            }

            // Completing the writer tells the reading side that no more data is coming, which lets
            // the file writer finish; awaiting the writer task first would leave it waiting for
            // more input.
            await pipe.Writer.CompleteAsync();
            var bytesWritten = await writeToFileTask;
            _logger.LogInformation(
                "[{ClassName}] Fetched file successfully, carrierId: {CarrierId}, bytes written: {BytesWritten}",
                nameof(DownloadService), request.CarrierId, bytesWritten);
        }
        catch (Exception ex)
        {
            _logger.LogError("[{ClassName}] Exception during fetching file, carrierId: {CarrierId}, ex: {Ex}",
                nameof(DownloadService), request.CarrierId, ex.Message);
            // The writer is completed so the reading side is not left waiting, and any error from
            // doing so is ignored so that the original exception is the one rethrown.
            try
            {
                await pipe.Writer.CompleteAsync();
            }
            catch (Exception)
            {
                // Do nothing
            }

            _clientFactory.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Hashes the whole local file, asks the server whether that hash matches, and deletes the file
    /// when it does not, so rejected bytes are not kept on disk.
    /// </summary>
    public async Task<bool> VerifyHash(
        VerifyDownloadFileHashRequest verifyDownloadFileHashRequest,
        CancellationToken cancellationToken
    )
    {
        try
        {
            var client = await _clientFactory.GetClient();
            var fileDto = verifyDownloadFileHashRequest.File;
            var filePath = _downloadFilesOptions.GetFilePath(fileDto.FileStorageId);
            var checksum = await ChecksumCalculator.ComputeMd5ForFileAsync(filePath);
            var headers = AddHeaders(fileDto);
            _logger.LogInformation("[{ClassName}] Start verifying downloaded file, checksum: {Hash}",
                nameof(DownloadService), checksum);
            var verifyHashResult = await client.VerifyHashAsync(ToVerifyHashRequest(fileDto, checksum),
                headers, DateTime.UtcNow.Add(_callDeadlineSeconds), cancellationToken);
            _logger.LogInformation(
                "[{ClassName}] Checksum verification result for downloaded file: {VerificationResult}, Checksum: {Hash}",
                nameof(DownloadService), verifyHashResult.Success, checksum);
            if (!verifyHashResult.Success)
            {
                _logger.LogWarning("[{ClassName}] Verification failed. Removing file.", nameof(DownloadService));
                _fileHelper.RemoveFile(filePath);
            }

            return verifyHashResult.Success;
        }
        catch (Exception)
        {
            _clientFactory.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds the verification request by file kind. Replications send only their id and hash,
    /// while mails also send recipient ids. An UnconfirmedFile is sent as a replication when its
    /// type is ReplicationData and as a mail for any other type. Any other TransmissionFile subtype
    /// throws.
    /// </summary>
    private static global::Transmission.Download.VerifyHashRequest
        ToVerifyHashRequest(TransmissionFile file, string checksum) =>
        file switch
        {
            ReplicationFile replicationFile => new global::Transmission.Download.VerifyHashRequest
            {
                Replication = new global::Transmission.Download.VerifyReplicationHashRequest
                {
                    FileStorageId = replicationFile.FileStorageId,
                    Hash = checksum
                }
            },
            MailFile mailFile => new global::Transmission.Download.VerifyHashRequest
            {
                Mail = new global::Transmission.Download.VerifyMailHashRequest
                {
                    FileStorageId = mailFile.FileStorageId,
                    Hash = checksum,
                    RecipientIds = { mailFile.Recipients.Select(x => x.Id) }
                }
            },
            UnconfirmedFile unconfirmedFile => unconfirmedFile.Type == FileType.ReplicationData
                ? new global::Transmission.Download.VerifyHashRequest
                {
                    Replication = new global::Transmission.Download.VerifyReplicationHashRequest
                    {
                        FileStorageId = unconfirmedFile.FileStorageId,
                        Hash = checksum
                    }
                }
                : new global::Transmission.Download.VerifyHashRequest
                {
                    Mail = new global::Transmission.Download.VerifyMailHashRequest
                    {
                        FileStorageId = unconfirmedFile.FileStorageId,
                        Hash = checksum,
                        RecipientIds = { unconfirmedFile.RecipientIds }
                    }
                },
            _ => throw new InvalidOperationException()
        };

    /// <summary>
    /// Offset is the resume point taken from the local file length, and CurrentCarrierId is the
    /// carrier the caller passed in.
    /// </summary>
    private static global::Transmission.Download.DownloadInChunksRequest ToDownloadInChunksRequest(TransmissionFile transmissionFile, ulong carrierId,
        ulong currentPosition, ulong chunkSize) => new()
    {
        FileStorageId = transmissionFile.FileStorageId,
        Offset = currentPosition,
        ChunkSize = chunkSize,
        CurrentCarrierId = carrierId
    };

    /// <summary>
    /// Maps a Replication reply; the protobuf Timestamp converts to a UTC DateTime.
    /// </summary>
    private static ReplicationFile ToReplicationFile(global::Transmission.Download.GetAvailableMessagesReply replyItem) =>
        new()
        {
            FileStorageId = replyItem.Replication.FileStorageId,
            CreatedAt = replyItem.Replication.CreatedAt.ToDateTime(),
            FileDestiny = FileDestiny.Download
        };

    /// <summary>
    /// SendStatus is converted by numeric value, so both enums must keep the same number for each
    /// status. CC and BCC lists are always empty here. Recipients is a deferred Select, so each
    /// enumeration builds new Recipient objects.
    /// </summary>
    private static MailFile ToMailFile(global::Transmission.Download.GetAvailableMessagesReply replyItem) => new()
    {
        FileDestiny = FileDestiny.Download,
        Priority = replyItem.Mail.Priority,
        FileStorageId = replyItem.Mail.FileStorageId,
        SendStatus = (global::Transmission.Shared.Enums.Mail.MailSendStatus)(int)replyItem.Mail.SendStatus,
        Subject = replyItem.Mail.Subject,
        Sender = replyItem.Mail.Sender,
        AttachmentsCount = replyItem.Mail.AttachmentsCount,
        IgnoreUsgLimit = replyItem.Mail.IgnoreUsgLimit,
        Time = replyItem.Mail.Time.ToDateTime(),
        CompSize = replyItem.Mail.CompSize,
        FileSize = replyItem.Mail.FileSize,
        Recipients = replyItem.Mail.Recipients.Select(recipient => new Recipient
        {
            Id = recipient.Id,
            AccountId = recipient.AccountId,
            Address = recipient.Address,
            CarrierLevel = recipient.CarrierLevel
        }),
        CcRecipients = [],
        BccRecipients = []
    };

    /// <summary>
    /// Builds a fresh Metadata for each call from the shared request headers, then adds the file
    /// storage id and the hardware id.
    /// </summary>
    private Metadata AddHeaders(TransmissionFile fileDto)
    {
        var headers = new Metadata();
        foreach (var header in _clientRequestHeaders)
        {
            headers.Add(header);
        }

        // Metadata.Get returns null for an absent key, so a value the provider already supplied is
        // kept and only a missing one is added.
        if (headers.Get("download-file-storage-id") == null!)
        {
            // A mail can be replicated through multiple carriers.
            // Ships should mark downloaded files with a download folder for that reason. 
            // Moreover, we must maintain a clear separation between downloaded and replicated files 
            // within the Ship's data folder.
            headers.Add("download-file-storage-id", fileDto.FileStorageId.ToString());
        }

        if (headers.Get("hardware-id") == null!)
        {
            // Added the same way: only when the provider's metadata has no hardware-id entry.
            headers.Add("hardware-id", global::Client.Common.Utils.HardwareHelper.GetHardwareId());
        }

        return headers;
    }
}
