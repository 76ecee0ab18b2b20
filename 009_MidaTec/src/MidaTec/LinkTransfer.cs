/*
 * Sends queued transfer tasks to a remote service over websockets, one at a time. ExecuteAsync
 * waits until Notifier has delivered carrier settings, then polls TaskContainer for batches for
 * the current carrier and posts each task to a single-worker ActionBlock. Each payload is
 * length-prefixed and, for three text MIME types, deflate-compressed when that makes it smaller.
 * It is then sent on a socket kept per topic and MIME; each new socket first sends a header naming
 * the topic and MIME. Sends are retried until the task counts as sent or its cancellation token or
 * shutdown fires.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LanvoTec.Services.DigitalPlaformClient;
using LinkTransfer.ServiceStatusReporting;
using MediatR;
using Serilog.Context;
using LanvoTec.Messages;

namespace MidaTec;

public class LinkTransfer : BackgroundService
{
    private readonly global::LinkTransfer.ServiceStatusReporting.ServiceStatus _serviceStatus;
    private readonly ILogger<LinkTransfer> _logger;
    private readonly TaskContainer _tasks;
    private readonly ILanvoTecClientService _lanvoTecClientService;
    private Uri? _baseUrl;
    /// <summary>
    /// Open sockets keyed by topic and MIME joined with a NUL character; every access takes a lock
    /// on the dictionary itself.
    /// </summary>
    private Dictionary<string, ClientWebSocket> _sockets;
    private Guid[]? _configuredCarriers;
    /// <summary>
    /// Bearer token fetched lazily for the first socket and replaced after a failed connect.
    /// </summary>
    private string _token = "";
    private Guid _currentCarrier = Guid.Empty;
    /// <summary>
    /// MaxDegreeOfParallelism 1 makes tasks go out one after another in the order they were posted.
    /// </summary>
    private ActionBlock<(TransferTask, CancellationToken)> _workerBlock;
    private readonly ArrayPool<byte> _bufferPool;

    public LinkTransfer(global::LinkTransfer.ServiceStatusReporting.ServiceStatus serviceStatus, ILogger<LinkTransfer> logger, IConfiguration configuration, TaskContainer container, ILanvoTecClientService lanvotecClientService)
    {
        _serviceStatus = serviceStatus;
        _logger = logger;
        _logger.LogInformation("Awaiting LanvoTec connection on: {ConfigServer}", configuration["ShipClientUrl"]);
        _tasks = container;
        _lanvoTecClientService = lanvotecClientService;
        _sockets = new Dictionary<string, ClientWebSocket>();
        _workerBlock = new ActionBlock<(TransferTask, CancellationToken)>(task => HandleTransferTaskWork(task.Item1, task.Item2),
            new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 1 });
        _bufferPool = ArrayPool<byte>.Create();
    }

    public void UpdateCarriers(Guid[] configuredCarriers, Guid currentCarrier)
    {
        _configuredCarriers = configuredCarriers;
        _currentCarrier = currentCarrier;
    }

    private void InvalidateSocket(string topic, string mime, CancellationToken stoppingToken)
    {
        var key = topic + '\0' + mime;
        lock (_sockets)
        {
            _sockets.Remove(key);
        }
    }

    private async Task<ClientWebSocket> CreateNewSocket(string topic, string mime, CancellationToken stoppingToken)
    {
        var key = topic + '\0' + mime;
        ClientWebSocket ws = new();

        // Only fetched when no token is cached; a failed connect below forces a fresh one for the
        // next attempt before rethrowing.
        if (_token.Length == 0)
        {
            _token = await _lanvoTecClientService.GetToken();
        }
        ws.Options.SetRequestHeader("Authorization", "Bearer " + _token);

        try
        {
            await ws.ConnectAsync(new Uri(await GetLinkTransferPath("/api/transferstream")), stoppingToken);
            _logger.LogInformation("Connected new websocket ({topic} {type})", topic, mime);
        }
        catch (Exception)
        {
            _logger.LogInformation("Error connecting to socket, fetching new token for next run");
            _token = await _lanvoTecClientService.GetToken(forceNewToken: true);
            throw;
        }

        int topicWireSize = GetWireSize(topic), mimeWireSize = GetWireSize(mime);
        // 2 bytes for the UInt16 and 4 for the Int32 written below, then each string with the
        // length prefix BinaryWriter puts before it.
        var totalSize = 2 + 4 + topicWireSize + mimeWireSize;

        // Note: if there is an error then we never return this data
        var temp = _bufferPool.Rent(totalSize);
        using (var memStream = new MemoryStream(temp, true))
        {
            var writer = new BinaryWriter(memStream);
            writer.Write(Convert.ToUInt16(2));
            writer.Write(totalSize);
            writer.Write(topic);
            writer.Write(mime);
        }
        // Only the first totalSize bytes are sent, since the pool may rent out a larger array.
        await ws.SendAsync(new ArraySegment<byte>(temp, 0, totalSize), WebSocketMessageType.Binary, true, stoppingToken);
        _bufferPool.Return(temp);

        lock (_sockets)
        {
            _sockets[key] = ws;
            _logger.LogInformation("Stored socket " + _sockets.ContainsKey(key));
        }

        return ws;
    }

    private async Task<ClientWebSocket> GetSocket(string topic, string mime, CancellationToken stoppingToken)
    {
        var key = topic + '\0' + mime;
        ClientWebSocket ws;
        try
        {
            lock (_sockets)
            {
                // A missing key throws KeyNotFoundException, which the catch below turns into a
                // new socket.
                ws = _sockets[key];
            }
            // A socket that is no longer Open is replaced; CreateNewSocket overwrites the
            // dictionary entry.
            if (ws.State != WebSocketState.Open)
            {
                _logger.LogInformation("Socket was closed, opening new socket " + topic + " of type " + mime);
                ws = await CreateNewSocket(topic, mime, stoppingToken);
            }
        }
        catch (KeyNotFoundException)
        {
            _logger.LogInformation("No socket existed for " + topic + " of type " + mime);
            ws = await CreateNewSocket(topic, mime, stoppingToken);
        }
        return ws;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Null until Notifier calls UpdateCarriers, so no task is fetched before carrier
                // settings arrive.
                if (_configuredCarriers == null)
                {
                    await Task.Delay(1000);
                    continue;
                }

                var newTransferTasks = await _tasks.GetNewTransferTasksBatch(_currentCarrier, stoppingToken);
                if (newTransferTasks.Length == 0)
                {
                    // An empty batch means idle, polled again after 50 ms.
                    await Task.Delay(50);
                    continue;
                }

                foreach (var transferTask in newTransferTasks)
                {
                    // Post queues without waiting; the block's single worker drains the queue in
                    // the background.
                    _workerBlock.Post((transferTask, stoppingToken));
                    _logger.LogInformation($"{_workerBlock.InputCount} tasks queued");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled exception");
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }
    }

    private async Task HandleTransferTaskWork(TransferTask transferTask, CancellationToken stoppingToken)
    {
        using var _ = LogContext.PushProperty("TransferTaskId", transferTask.Id);
        try
        {
            int size;
            var mimeStr = transferTask.Mime;
            // 4 extra bytes hold the Int32 length prefix; compressed data is used only when
            // smaller than the original, so it also fits.
            var temp = _bufferPool.Rent(transferTask.Data.Length + 4);
            try
            {
                using (MemoryStream writeStream = new(temp, true))
                {
                    BinaryWriter writer = new(writeStream);
                    if (mimeStr == "text/plain" || mimeStr == "text/log" || mimeStr == "application/json")
                    {
                        var compressedData = ZipStr(transferTask.Data);
                        // The MIME keeps the +zip suffix only when compression pays off; otherwise
                        // the original MIME is restored below.
                        mimeStr = transferTask.Mime + "+zip";

                        if (compressedData.Length < transferTask.Data.Length)
                        {
                            writer.Write(compressedData.Length);
                            writer.Write(compressedData);
                        }
                        else
                        {
                            writer.Write(transferTask.Data.Length);
                            writer.Write(transferTask.Data);
                            mimeStr = transferTask.Mime;
                        }
                    }
                    else
                    {
                        writer.Write(transferTask.Data.Length);
                        writer.Write(transferTask.Data);
                    }

                    // Position, not the rented array's length, gives the bytes to send: 100 bytes
                    // of data sent uncompressed give 104.
                    size = (int)writeStream.Position;
                }
                _logger.LogInformation("Sending transfer task " + Encoding.UTF8.GetString(transferTask.Data));
                await SendTransferTask(transferTask, new ArraySegment<byte>(temp, 0, size), mimeStr, stoppingToken);
            }
            finally
            {
                _bufferPool.Return(temp);
            }
        }
        catch (TaskCanceledException)
        {
            _logger.LogInformation("Shutting down LinkTransfer");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Exception in HandleTransferTaskWork");
        }
    }

    private async Task SendTransferTask(TransferTask transferTask, ArraySegment<byte> bytesToSend, string mime, CancellationToken stoppingToken)
    {
        _logger.LogInformation($"Trying to send {transferTask.Id}");
        var cancelToken = _tasks.RetrieveCancellationToken(transferTask);
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, stoppingToken);
        // Each pass gets its own 3 minute timeout on top of the task's cancellation token and host
        // shutdown.
        while (!transferTask.Sent)
        {
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(combined.Token, timeoutCts.Token);
            try
            {
                ClientWebSocket ws;
                ws = await GetSocket(transferTask.Topic, mime, cts.Token);
                await ws.SendAsync(bytesToSend, WebSocketMessageType.Binary, true, cts.Token);

                // The loop condition rereads Sent, so it ends only once the task counts as sent.
                await _tasks.MarkAsSent(transferTask);

                _serviceStatus.AddSentTransferTask();
                _logger.LogInformation($"Task {transferTask.Id} successfully sent ({transferTask.Sent})");
            }
            catch (Exception e) when (e is WebSocketException || e is WebException)
            {
                // The failed socket is dropped so the next pass opens a new one through GetSocket.
                InvalidateSocket(transferTask.Topic, mime, cts.Token);
                if (e is WebSocketException ws)
                {
                    _logger.LogError(ws.WebSocketErrorCode.ToString());
                }
                _logger.LogError(e.ToString());
                _logger.LogInformation("Socket error, trying to create a new socket in 10 seconds");
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), combined.Token);
                }
                catch (TaskCanceledException)
                {
                    if (combined.IsCancellationRequested)
                    {
                        throw; // if full cancel, propagate
                    }
                    else
                    {
                        _logger.LogInformation($"Task {transferTask.Id} was inner cancelled");
                        break; // if inner cancel (timeout), exit loop
                    }
                }
            }
            catch (Exception e)
            {
                // When only the per-pass timeout fired, combined is not cancelled and the send is
                // retried after 10 seconds; a task cancellation or shutdown stops retrying without
                // the done message.
                if (combined.IsCancellationRequested)
                {
                    break;
                }
                else
                {
                    _logger.LogWarning("Failed to send task {TransferTaskId}. Error: {ErrorMessage}. Retrying..", transferTask.Id, e.Message);
                    await Task.Delay(TimeSpan.FromSeconds(10), combined.Token);
                }
            }
        }


        if (transferTask.Sent)
            _logger.LogInformation($"Done sending {transferTask.Id}");
    }

    private static int GetWireSize(string str)
    {
        int length = Encoding.UTF8.GetByteCount(str);
        // Adds the size of BinaryWriter's 7-bit encoded length prefix, one byte per 7 bits of the
        // length: 100 bytes give 1 + 0 = 101, 200 bytes give 1 + 1 = 202.
        int extraSize = 1 + (int)Math.Floor(Math.Floor(Math.Log(length) / Math.Log(2)) / 7);
        return length + extraSize;
    }

    public static byte[] ZipStr(byte[] str)
    {
        using var output = new MemoryStream();
        // A raw deflate stream without gzip headers; UnZipStr reverses it and decodes the result
        // as UTF-8 text.
        using (DeflateStream gzip = new(output, CompressionMode.Compress))
        {
            using (var writer = new BinaryWriter(gzip, Encoding.UTF8))
            {
                // Write(byte[]) adds no length prefix, so the output holds only the compressed
                // bytes.
                writer.Write(str);
            }
        }

        return output.ToArray();
    }

    public static string UnZipStr(byte[] input)
    {
        using var inputStream = new MemoryStream(input);
        using var gzip = new DeflateStream(inputStream, CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private async Task<string?> GetLinkTransferPath(string relativePath)
    {
        if (_baseUrl == null)
        {
            var url = await _lanvoTecClientService.GetServerUrl("dp-linktransfer-public-api");
            // Schemes other than http and https yield null and leave the base URL unresolved.
            if (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp) return null;

            // Cached after the first success; https maps to wss and http to ws, keeping host and
            // path.
            _baseUrl = new UriBuilder(url)
            {
                Scheme = (url.Scheme == Uri.UriSchemeHttps) ? "wss" : "ws"
            }.Uri;
        }

        return _baseUrl.AbsoluteUri + relativePath;
    }

    /// <summary>
    /// Forwards carrier notifications to the LinkTransfer instance it is given, which ExecuteAsync
    /// waits for before polling.
    /// </summary>
    public class Notifier : INotificationHandler<LanvoTecCarrierChanged>
    {
        private readonly LinkTransfer _transfer;
        public Notifier(LinkTransfer transfer)
        {
            _transfer = transfer;
        }
        public Task Handle(LanvoTecCarrierChanged notification, CancellationToken cancellationToken)
        {
            _transfer.UpdateCarriers(notification.ConfiguredProviders, notification.ProviderId);
            return Task.CompletedTask;
        }
    }

}
