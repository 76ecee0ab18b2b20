// Stand-in for the shore transmission server (gRPC Transmission.Upload, Transmission.Download and
// Transmission.Enhance, contracts in 014_IxdeTecTransmissionClient/Protos), which the transmission
// client (014) finds at the cloud base address. It needs HTTP/2: run the stand-in with an https
// endpoint (Http1AndHttp2) as README says. Calls need a bearer token the identity route issued
// (else HTTP 401). Files live under Transmission:Folder: uploads/ (received, <upload id>.part until
// the hash is verified), offers/mail and offers/replication (what a run puts there to be
// downloaded: a file named by its numeric storage id; a mail has <id>.json beside it with
// priority, sendStatus, subject, sender, ignoreUsgLimit, attachmentsCount and recipients
// [{id, accountId, address, carrierLevel}]), delivered/ (offers whose hash the ship verified).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Transmission;
using Transmission.Download;
using Transmission.Enhance;
using Transmission.Upload;

namespace Cloud;

public class TransmissionFolders(IConfiguration configuration)
{
    public string Root { get; } = configuration["Transmission:Folder"] ?? Path.Combine(Path.GetTempPath(), "cloud-transmission");
    public string Uploads => Dir("uploads");
    public string Delivered => Dir("delivered");
    public string Offers(string kind) => Dir(Path.Combine("offers", kind));

    private string Dir(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    public static string Md5(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToBase64String(MD5.HashData(stream));
    }

    /// <summary>The offered or delivered file of a storage id, or null.</summary>
    public string Find(ulong id) => new[] { Offers("mail"), Offers("replication"), Delivered }
        .Select(dir => Path.Combine(dir, id.ToString())).FirstOrDefault(File.Exists);
}

public static class TransmissionStandIn
{
    public static void AddTransmission(this WebApplicationBuilder builder)
    {
        builder.Services.AddGrpc();
        builder.Services.AddSingleton<TransmissionFolders>();
    }

    public static void MapTransmission(this WebApplication app, CloudState state)
    {
        // The shore server takes only tokens the identity route issued; 401 lets the client refresh.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/Transmission.Upload.Upload")
                || context.Request.Path.StartsWithSegments("/Transmission.Download.Download")
                || context.Request.Path.StartsWithSegments("/Transmission.Enhance.Enhance"))
            {
                var identity = state.IdentityOf(context.Request);
                state.Requests.Enqueue(new ReceivedRequest(context.Request.Method, context.Request.Path, identity, null, DateTimeOffset.UtcNow));
                if (identity == null)
                {
                    context.Response.StatusCode = 401;
                    return;
                }
            }

            await next();
        });
        app.MapGrpcService<UploadStandIn>();
        app.MapGrpcService<DownloadStandIn>();
        app.MapGrpcService<EnhanceStandIn>();

        // Forgets every issued token, so the next call with an old one gets 401.
        app.MapDelete("/stub/tokens", () =>
        {
            state.Tokens.Clear();
            return Results.Ok();
        });
        // What was uploaded: upload id, length, and whether its hash was verified.
        app.MapGet("/stub/transmission/uploads", (TransmissionFolders folders) =>
            Directory.GetFiles(folders.Uploads).Select(path => new
            {
                UploadId = Path.GetFileName(path).Replace(".part", ""),
                Length = new FileInfo(path).Length,
                Verified = !path.EndsWith(".part"),
            }));
    }
}

public class UploadStandIn(TransmissionFolders folders) : Upload.UploadBase
{
    private static readonly Dictionary<string, uint> ChunkSizes = new();

    private string PartPath(string uploadId) => Path.Combine(folders.Uploads, Guid.Parse(uploadId) + ".part");

    public override Task<UploadMetadataReply> UploadMetadata(global::Transmission.Metadata request, ServerCallContext context)
    {
        lock (ChunkSizes) ChunkSizes[request.UploadId] = request.ChunkSize == 0 ? 65536 : request.ChunkSize;
        var path = PartPath(request.UploadId);
        var verified = Path.ChangeExtension(path, null);
        ulong offset = File.Exists(verified) ? (ulong)new FileInfo(verified).Length
            : File.Exists(path) ? (ulong)new FileInfo(path).Length : 0;
        return Task.FromResult(new UploadMetadataReply { Offset = Math.Min(offset, request.FileLength) });
    }

    public override async Task<UploadInChunksReply> UploadInChunksV2(IAsyncStreamReader<UploadInChunksRequestV2> requestStream, ServerCallContext context)
    {
        FileStream file = null;
        uint chunkSize = 65536;
        try
        {
            await foreach (var request in requestStream.ReadAllAsync(context.CancellationToken))
            {
                if (request.RequestCase == UploadInChunksRequestV2.RequestOneofCase.InitializeUploadInChunks)
                {
                    var uploadId = request.InitializeUploadInChunks.UploadId;
                    lock (ChunkSizes) chunkSize = ChunkSizes.GetValueOrDefault(uploadId, 65536u);
                    file = new FileStream(PartPath(uploadId), FileMode.OpenOrCreate, FileAccess.Write);
                    continue;
                }

                if (file == null) throw new RpcException(new Status(StatusCode.FailedPrecondition, "upload not initialized"));
                // A chunk goes where its index says, so a resent chunk overwrites what was there.
                file.Position = (long)request.ChunkData.Index * chunkSize;
                request.ChunkData.Bytes.WriteTo(file);
            }
        }
        finally
        {
            if (file != null) await file.DisposeAsync();
        }

        return new UploadInChunksReply();
    }

    public override Task<Transmission.Upload.VerifyHashReply> VerifyHash(Transmission.Upload.VerifyHashRequest request, ServerCallContext context)
    {
        var path = PartPath(request.UploadId);
        if (!File.Exists(path)) path = Path.ChangeExtension(path, null);
        var success = File.Exists(path) && TransmissionFolders.Md5(path) == request.Hash;
        if (success && path.EndsWith(".part")) File.Move(path, Path.ChangeExtension(path, null), true);
        return Task.FromResult(new Transmission.Upload.VerifyHashReply { Success = success });
    }
}

public class DownloadStandIn(TransmissionFolders folders) : Download.DownloadBase
{
    private record MailMeta(uint Priority, int SendStatus, string Subject, string Sender, bool IgnoreUsgLimit,
        uint AttachmentsCount, List<RecipientMeta> Recipients);

    private record RecipientMeta(ulong Id, ulong AccountId, string Address, int? CarrierLevel);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static IEnumerable<(ulong Id, FileInfo File)> Offered(string dir) =>
        new DirectoryInfo(dir).GetFiles().Where(f => Regex.IsMatch(f.Name, "^[0-9]+$")).Select(f => (ulong.Parse(f.Name), f));

    public override async Task GetAvailableMessages(Empty request, IServerStreamWriter<GetAvailableMessagesReply> responseStream, ServerCallContext context)
    {
        foreach (var (id, file) in Offered(folders.Offers("replication")))
        {
            await responseStream.WriteAsync(new GetAvailableMessagesReply
            {
                Replication = new AvailableReplication { FileStorageId = id, CreatedAt = Timestamp.FromDateTime(file.LastWriteTimeUtc) }
            });
        }

        foreach (var (id, file) in Offered(folders.Offers("mail")))
        {
            var meta = JsonSerializer.Deserialize<MailMeta>(await File.ReadAllTextAsync(file.FullName + ".json"), Json);
            var mail = new AvailableMail
            {
                FileStorageId = id, Priority = meta.Priority, SendStatus = meta.SendStatus, Subject = meta.Subject ?? "",
                Sender = meta.Sender ?? "", IgnoreUsgLimit = meta.IgnoreUsgLimit, AttachmentsCount = meta.AttachmentsCount,
                Time = Timestamp.FromDateTime(file.LastWriteTimeUtc), CompSize = (ulong)file.Length, FileSize = (ulong)file.Length,
            };
            mail.Recipients.AddRange(meta.Recipients.Select(r => new MailRecipient
                { Id = r.Id, AccountId = r.AccountId, Address = r.Address ?? "", CarrierLevel = r.CarrierLevel }));
            await responseStream.WriteAsync(new GetAvailableMessagesReply { Mail = mail });
        }
    }

    public override async Task DownloadInChunks(DownloadInChunksRequest request, IServerStreamWriter<DownloadInChunksReply> responseStream, ServerCallContext context)
    {
        var path = folders.Find(request.FileStorageId) ?? throw new RpcException(new Status(StatusCode.NotFound, "no such file"));
        var chunkSize = request.ChunkSize == 0 ? 65536 : (int)request.ChunkSize;
        await using var file = File.OpenRead(path);
        file.Position = Math.Min((long)request.Offset, file.Length);
        var buffer = new byte[chunkSize];
        int read;
        while ((read = await file.ReadAsync(buffer, context.CancellationToken)) > 0)
        {
            var index = (ulong)(file.Position - read) / (ulong)chunkSize;
            await responseStream.WriteAsync(new DownloadInChunksReply
            {
                ChunkData = new ChunkData { Bytes = ByteString.CopyFrom(buffer, 0, read), Index = index }
            });
            // A file "hold" in the folder keeps the download after this chunk until it is removed.
            while (File.Exists(Path.Combine(folders.Root, "hold"))) await Task.Delay(100, context.CancellationToken);
        }
    }

    /// <summary>A matching hash marks the offer delivered, so it is offered no more.</summary>
    public override Task<Transmission.Download.VerifyHashReply> VerifyHash(Transmission.Download.VerifyHashRequest request, ServerCallContext context)
    {
        var (id, hash) = request.RequestCase == Transmission.Download.VerifyHashRequest.RequestOneofCase.Mail
            ? (request.Mail.FileStorageId, request.Mail.Hash)
            : (request.Replication.FileStorageId, request.Replication.Hash);
        var path = folders.Find(id);
        var success = path != null && TransmissionFolders.Md5(path) == hash;
        if (success && Path.GetDirectoryName(path) != folders.Delivered)
        {
            File.Move(path, Path.Combine(folders.Delivered, id.ToString()), true);
            File.Delete(path + ".json");
        }

        return Task.FromResult(new Transmission.Download.VerifyHashReply { Success = success });
    }
}

/// <summary>Tidies the mail it was sent and lists what it could not mend.</summary>
public class EnhanceStandIn : Enhance.EnhanceBase
{
    public override Task<EnhanceEmailReply> EnhanceEmail(EnhanceEmailRequest request, ServerCallContext context)
    {
        var content = request.EmailMessage?.EmailContent ?? "";
        var subject = request.EmailMessage?.EmailSubject ?? "";
        var reply = new EnhanceEmailReply { Success = true };
        // Collapses runs of spaces and starts every sentence with a capital letter.
        var enhanced = Regex.Replace(content.Trim(), "[ \t]+", " ");
        reply.EnhancedContent = Regex.Replace(enhanced, @"(^|[.!?]\s+)([a-z])", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
        if (string.IsNullOrWhiteSpace(subject)) reply.Issues.Add("The subject is empty");
        if (content.Length == 0) reply.Issues.Add("The message is empty");
        if (subject.Length > 3 && subject == subject.ToUpperInvariant() && subject.Any(char.IsLetter)) reply.Issues.Add("The subject is written in capitals");
        reply.Clear = reply.Issues.Count == 0;
        return Task.FromResult(reply);
    }
}
