using IxdeTec.Ship.API.Grpc.ResponseStreamWriters;
using IxdeTec.Client.LiveConnection;
using IxdeTec.Ship.Application.Dtos.LiveConnection;
using System.Collections.Concurrent;

namespace IxdeTec.Ship.API.Services.Icm;

/// <summary>
/// Sends requests to the Transmission Client to which we have an open connection.
/// This emulates HTTP, but on an open stream of data.
/// </summary>
public class IcmClient
{
    /// <summary>
    /// Correlates requests and replies over the open stream by request id; a reply with no waiting
    /// request is ignored.
    /// </summary>
    private readonly IServerStreamWriterProvider<ServerReply> _streams;
    private readonly IIcmStatusTracker _tracker;
    private readonly ILogger<IcmClient> _logger;
    private readonly ConcurrentDictionary<long, TaskCompletionSource<ClientRequest>> _pending = new();

    private long _lastRequestId;
    
    public IcmClient(
        IServerStreamWriterProvider<ServerReply> streams,
        IIcmStatusTracker tracker,
        ILogger<IcmClient> logger)
    {
        _streams = streams;
        _tracker = tracker;
        _logger = logger;
    }

    /// <summary>
    /// Called when a reply arrives; late replies whose request already timed out find no entry and
    /// are dropped.
    /// </summary>
    public void Replied(long requestId, ClientRequest reply)
    {
        if (_pending.TryRemove(requestId, out var pending))
        {
            pending.TrySetResult(reply);
        }
    }

    /// <summary>
    /// Asks Transmission to sync now. Fire and forget, It is not important that it succeeds.
    /// </summary>
    public Task<bool> SyncNowAsync(string requestedBy, CancellationToken cancellationToken)
        => TryWriteAsync(new ServerReply { SyncNow = new SyncNow { RequestedBy = requestedBy } }, cancellationToken);

    /// <summary>
    /// Asks Transmission to test the connection to an Outbox.
    /// </summary>
    /// <returns>The result, or null when Transmission does not answer.</returns>
    public async Task<ConnectionTestResult?> RunConnectionTestAsync(CancellationToken cancellationToken)
    {
        // Returns null when the stream is closed, the write fails or no reply comes within 30
        // seconds.
        var reply = await RequestAsync(
            id => new ServerReply { RunConnectionTest = new RunConnectionTest { RequestId = id } },
            ConnectionTestTimeout,
            cancellationToken);

        return reply?.ConnectionTestResult;
    }

    /// <param name="problemsOnly">Only the events that are problems.</param>
    /// <param name="basicOnly">Only the events that an end user is expected to be able to read.</param>
    /// <param name="beforeId">Start at the event with this id, and continue backwards. 0 :: the latest events.</param>
    /// <param name="limit">The largest number of events in the page.</param>
    /// <param name="includeMails">Include the mails detected in the events.</param>
    public async Task<IcmActivityDto> GetActivityAsync(
        bool problemsOnly,
        int limit,
        long beforeId,
        bool basicOnly,
        bool includeMails,
        CancellationToken cancellationToken)
    {
        // Example: 0 or less becomes 100, 800 is capped at 500, and 250 is kept.
        limit = limit <= 0 ? DefaultLimit : Math.Min(limit, MaxLimit);

        var reply = await RequestAsync(
            id => new ServerReply
            {
                GetIcmActivity = new GetIcmActivity
                {
                    RequestId = id,
                    ProblemsOnly = problemsOnly,
                    BasicOnly = basicOnly,
                    BeforeId = beforeId,
                    Limit = limit
                }
            },
            PageTimeout,
            cancellationToken);

        // A null page comes from no answer; the summary is still built, and the final flag tells
        // callers the activity could not be fetched.
        var page = reply?.IcmActivityPage;
        
        var summary = await _tracker.GetActivitySummaryAsync(
            page?.LastMailSentAt?.ToDateTime(),
            page?.LastMailReceivedAt?.ToDateTime());

        // Mails is null unless includeMails is set and the event has at least one mail.
        return new IcmActivityDto(
            page?.HasMore ?? false,
            summary,
            (page?.Events.Select(e => ToDto(e, includeMails)) ?? [])
            .ToList(),
            page is null);
    }

    private static IcmActivityEventDto ToDto(IcmActivityEvent e, bool includeMails)
        => new(
            e.Id,
            e.Time.ToDateTime(),
            e.Type,
            e.Basic ? "basic" : "technical",
            e.Message,
            e.Detail,
            e.IsProblem,
            e.User,
            (includeMails && e.Mails.Count > 0
                ? e.Mails.Select(m => new IcmActivityMailDto(m.Id, m.Subject, m.From, m.To, (long)m.SizeBytes)).ToList()
                : null)!);

    private async Task<ClientRequest?> RequestAsync(Func<long, ServerReply> request, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Interlocked gives each concurrent request its own id, starting at 1.
        var id = Interlocked.Increment(ref _lastRequestId);
        var message = request(id);

        // Asynchronous continuations keep the caller's code from running inline on the thread that
        // calls Replied.
        var pending = new TaskCompletionSource<ClientRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write so that a reply arriving quickly still finds its entry.
        _pending[id] = pending;
        
        try
        {
            var written = await TryWriteAsync(message, cancellationToken);
            if (!written)
                return null;

            return await pending.Task.WaitAsync(timeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("[{ClassName}] No answer from the Transmission Client to {Request}", nameof(IcmClient), message.DataCase);
            
            return null;
        }
        finally
        {
            // Always removed, so requests that time out or fail to write never stay in the map.
            _pending.TryRemove(id, out _);
        }
    }
    
    private async Task<bool> TryWriteAsync(ServerReply reply, CancellationToken cancellationToken)
    {
        // The stream's own token also cancels the write when the connection closes.
        var (stream, streamToken) = _streams.Get();
        if (stream is null)
        {
            // Transmission is not open, don't wait for the timeout later
            return false;
        }

        using var linked =
            CancellationTokenSource.CreateLinkedTokenSource(streamToken, cancellationToken);

        try
        {
            await stream.WriteAsync(reply, linked.Token);
            return true;
        }
        catch (Exception e) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogDebug("[{ClassName}] Could not send {Reply}: {Error}", nameof(IcmClient), reply.DataCase, e.Message);

            return false;
        }
    }

    public const int DefaultLimit = 100;
    
    private const int MaxLimit = 500;
    private static readonly TimeSpan PageTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ConnectionTestTimeout = TimeSpan.FromSeconds(30);
}
