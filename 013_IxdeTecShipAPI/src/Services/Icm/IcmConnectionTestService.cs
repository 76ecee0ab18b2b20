/*
 * Runs an ordered series of connection health checks and gathers several diagnostic text sections
 * into one result for the caller. RunAsync lets concurrent callers share one task held in static
 * fields. That task opens a fresh DI scope, resolves a new instance of this class there and runs
 * RunChecksAsync. Each check passes through Run, which gives it a 5 s timeout linked to a 45 s
 * budget for all checks, times it, and turns exceptions into outcomes through an optional
 * per-check mapper or UnmappedError. Order matters: later checks read the tracker snapshot and the
 * statuses already in the list, and the remote network test supplies the server address used by
 * the carrier check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Client.LiveConnection;
using IxdeTec.Ship.Application.Domain.Carrier.Queries;
using IxdeTec.Ship.Application.Domain.NetworkControl.Gateway.Queries;
using IxdeTec.Ship.Application.Domain.NetworkControl.Queries;
using IxdeTec.Ship.Application.Domain.LiveConnection.Icm.Queries;
using IxdeTec.Ship.Application.Dtos.LiveConnection;
using IxdeTec.Ship.Application.Infrastructure;
using LanvoTec.Services.DigitalPlaformClient;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.API.Services.Icm;

public class IcmConnectionTestService
{
    private readonly IIcmStatusTracker _tracker;
    private readonly IcmClient _icmClient;
    private readonly ILanvoTecClientService _lanvoTecClientService;
    private readonly IMediator _mediator;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly ILogger<IcmConnectionTestService> _logger;

    // One run at a time: callers that arrive while a run is in progress share it.
    private static readonly object InFlightGate = new();
    /// <summary>
    /// Static, so every instance sees the same run; it is read and replaced only under
    /// InFlightGate. A finished task, whether it succeeded, faulted or was cancelled, is replaced
    /// on the next call, so a failed run is never handed out again.
    /// </summary>
    private static Task<IcmConnectionTestDto>? _inFlight;

    /// <summary>
    /// Limit applied to each check in Run and to each diagnostics section in SectionAsync.
    /// </summary>
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Budget for the whole check sequence, counted from RunChecksAsync's start; once spent, the
    /// remaining checks are reported as skipped instead of being started.
    /// </summary>
    private static readonly TimeSpan TotalTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Shared by the service and last-sync checks; a silence strictly longer than 25 min turns the
    /// result into a warning.
    /// </summary>
    private static readonly TimeSpan SilentWarningAge = TimeSpan.FromMinutes(25);

    /// <summary>
    /// The outbox warns only when its oldest waiting item is older than this; exactly 10 min still
    /// passes.
    /// </summary>
    private static readonly TimeSpan OutboundWarningAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Fix texts shared by several checks so the same advice reads identically wherever it appears.
    /// </summary>
    private const string RestartService = "Restart the GarratoTransmissionClient service on the Garrato server.";
    private const string RestartServiceIfPassing = "If they pass, restart the GarratoTransmissionClient service.";
    private const string RestartLink = "Restart the GarratoLanvoTec service on the Garrato server.";
    private const string FixLinkFirst = "Fix Garrato Link and Cloud link first.";
    private const string RestartDuaCore = "Restart the DuaCore Pro service on the Garrato server.";
    private const string CheckCarrierUp = "Check that a carrier is connected.";
    private const string RunAgain = "Run the test again.";
    private const string ContactSupport = "Contact Garrato support if it persists.";
    private const string UseSyncNow = "Use Sync now.";
    private const string SelectDefaultCarrier = "Select one in Admin › Communication Setup › Instant Communication mode.";

    /// <summary>
    /// One shared instance used by the carrier check's timeout mapper and its 503 branch; Outcome
    /// is a record and callers only derive copies with `with`, so this instance is never altered.
    /// </summary>
    private static readonly IcmConnectionTestService.Outcome NetworkControlNotResponding = IcmConnectionTestService.Warn(
        "Network Control not responding", RestartDuaCore);

    public IcmConnectionTestService(
        IIcmStatusTracker tracker,
        IcmClient icmClient,
        ILanvoTecClientService lanvoTecClientService,
        IMediator mediator,
        IServiceScopeFactory serviceScopeFactory,
        ILogger<IcmConnectionTestService> logger)
    {
        _tracker = tracker;
        _icmClient = icmClient;
        _lanvoTecClientService = lanvoTecClientService;
        _mediator = mediator;
        _serviceScopeFactory = serviceScopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Each caller gets its own task over the shared run, bounded by its own token.
    /// </summary>
    public Task<IcmConnectionTestDto> RunAsync(CancellationToken cancellationToken)
    {
        lock (InFlightGate)
        {
            if (_inFlight == null || _inFlight.IsCompleted)
            {
                // No token is passed in, so a caller's cancellation never reaches the run. The run
                // executes synchronously up to its first incomplete await while the lock is still
                // held.
                _inFlight = RunInOwnScopeAsync();
            }

            // WaitAsync keeps this caller's own patience separate from the run. If they let go, they
            // get a cancellation and the run they started carries on for anyone who still wants it.
            return _inFlight.WaitAsync(cancellationToken);
        }
    }

    // The run belongs to whichever request started it, but must outlive that request: the next page to
    // ask should see the same run, not cancel it behind its back.
    private async Task<IcmConnectionTestDto> RunInOwnScopeAsync()
    {
        // The scope is disposed only after RunChecksAsync completes, so every scoped dependency
        // stays alive for the whole run.
        await using var scope = _serviceScopeFactory.CreateAsyncScope();
        // A new instance from this scope gives the run dependencies that belong to the scope
        // instead of the request that started it; GetRequiredService throws if the class is not
        // registered.
        var service = scope.ServiceProvider.GetRequiredService<IcmConnectionTestService>();
        return await service.RunChecksAsync();
    }

    /// <summary>
    /// Builds the check list in a fixed order, then the diagnostics sections, and returns them with
    /// the start time and total elapsed milliseconds.
    /// </summary>
    private async Task<IcmConnectionTestDto> RunChecksAsync()
    {
        var startedAt = DateTime.UtcNow;
        var stopwatch = Stopwatch.StartNew();
        // The budget starts counting here, so time spent in the early checks reduces what later
        // checks can use.
        using var totalCts = new CancellationTokenSource(TotalTimeout);
        var checks = new List<IcmConnectionCheckDto>();

        // The service check is synchronous but is wrapped in Task.FromResult so it still gets
        // Run's timing and error mapping.
        await AddCheck("service", "Service", _ => Task.FromResult(CheckService()));

        // Both link checks share LinkError, which maps every exception itself, so UnmappedError is
        // never reached for them.
        await AddCheck("link", "Garrato Link", CheckLink, LinkError);
        await AddCheck("cloudLink", "Cloud link", CheckCloudLink, LinkError);

        // A fresh snapshot, separate from the one CheckService read. The remote test runs with
        // CancellationToken.None and outside Run, so neither the per-check nor the total timeout
        // limits it.
        var snapshot = _tracker.GetSnapshot();
        ConnectionTestResult? icm =
            snapshot.ClientConnected ? await _icmClient.RunConnectionTestAsync(CancellationToken.None) : null;

        // A null result comes either from a disconnected client or from the remote call returning
        // nothing; the snapshot tells the two cases apart.
        if (icm == null)
        {
            var detail = snapshot.ClientConnected
                ? "Skipped · no answer from the service"
                : "Skipped · service stopped";
            // One skip row stands in for the whole group of remote checks, with zero duration.
            checks.Add(new IcmConnectionCheckDto("network", "Network checks", "skip", detail, null, 0, null));
        }
        else
        {
            // Remote checks are copied one-to-one. An empty detail string or an empty fix list
            // becomes null, so the DTO never carries empty values.
            checks.AddRange(icm.Checks.Select(c => new IcmConnectionCheckDto(
                c.Id, c.Title, c.Status, c.Result, c.Detail.Length == 0 ? null : c.Detail, c.DurationMs,
                c.Fix.Count == 0 ? null : c.Fix.ToList())));
        }

        // The parse result is ignored: a missing or unparseable address leaves serverAddress null,
        // and the carrier check then asks about the default destination.
        IPAddress.TryParse(icm?.ServerAddress, out var serverAddress);

        // Timeouts map to the shared network-control warning. The mapper returns null for other
        // exceptions, so those reach UnmappedError with status "warn" instead of "fail".
        await AddCheck("carrier", "Carrier",
            ct => CheckCarrier(serverAddress, ct),
            ex => ex is TimeoutException
                ? NetworkControlNotResponding
                : null,
            "warn");

        // The list passed in holds every check added so far, so the outbox and last-sync checks
        // can react to failures above them.
        await AddCheck("outbound", "Outbox", _ => Task.FromResult(CheckOutbound(checks)));

        await AddCheck("lastCheck", "Last sync", _ => Task.FromResult(CheckLastSync(checks)));

        // Sections are awaited one after another in this order and do not use totalCts, so they
        // still run after the check budget is spent.
        var section = new List<IcmDiagnosticsSectionDto>
        {
            await SectionAsync("Recent problems", RecentProblemLinesAsync),
            await SectionAsync("Replication", ReplicationLinesAsync),
            await SectionAsync("Network Control", NetworkControlLinesAsync),
            await SectionAsync("System", _ => Task.FromResult(SystemLines())),
        };

        // Elapsed time covers the checks and the diagnostics sections.
        return new IcmConnectionTestDto(startedAt, stopwatch.ElapsedMilliseconds, checks, section);

        // Captures checks and totalCts, so each call appends exactly one row in the order the
        // calls are written.
        async Task AddCheck(string id, string title, Func<CancellationToken, Task<Outcome>> check,
            Func<Exception, Outcome?>? onError = null, string failureStatus = "fail")
        {
            checks.Add(await Run(id, title, check, onError, failureStatus, totalCts.Token));
        }
    }

    /// <summary>
    /// Always returns a row and never throws: skipped, completed, or mapped from an exception.
    /// </summary>
    private async Task<IcmConnectionCheckDto> Run(string id, string title, Func<CancellationToken, Task<Outcome>> check,
        Func<Exception, Outcome?>? onError, string failureStatus, CancellationToken total)
    {
        // Only checked before starting; a check that starts just before the budget runs out is
        // still stopped by the linked token.
        if (total.IsCancellationRequested)
        {
            return new IcmConnectionCheckDto(id, title, "skip", "Skipped (time limit)", null, 0, null);
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(total);
        // The effective limit is whichever comes first. Example: with 43 s of the 45 s used, this
        // check gets 2 s instead of 5 s.
        cts.CancelAfter(CheckTimeout);

        var stopwatch = Stopwatch.StartNew();
        Outcome outcome;
        try
        {
            // The timeout works only through the token, so a check must observe it (CheckLink and
            // CheckCloudLink do so with WaitAsync).
            outcome = await check(cts.Token);
        }
        catch (Exception ex)
        {
            // A cancelled token means the check ran out of time rather than failed.
            var error = cts.IsCancellationRequested ? new TimeoutException("No answer in 5 s") : ex;
            // A mapper that returns null falls through to UnmappedError with this check's failure
            // status.
            outcome = onError?.Invoke(error) ?? UnmappedError(id, error, failureStatus);
            // A detail set by the mapper is kept; otherwise the error text is used. For example, a
            // mapped timeout gets "No answer in 5 s".
            outcome = outcome with { Detail = outcome.Detail ?? ErrorDetail(error) };
        }

        // Positional deconstruction follows Outcome's order (Status, Result, Fix, Detail); the DTO
        // takes detail before the duration and the fix list last.
        var (status, result, fix, detail) = outcome;
        return new IcmConnectionCheckDto(id, title, status, result, detail, stopwatch.ElapsedMilliseconds, fix);
    }

    /// <summary>
    /// Timeouts are reported without logging; any other exception is logged with the check id
    /// before becoming a generic failure.
    /// </summary>
    private Outcome UnmappedError(string id, Exception error, string failureStatus)
    {
        if (error is TimeoutException)
        {
            return new Outcome(failureStatus, "No response", [RunAgain]);
        }

        _logger.LogWarning("[{ClassName}] Connection check {CheckId} failed: {ExceptionMessage}", nameof(IcmConnectionTestService), id, error.Message);
        return new Outcome(failureStatus, "Check failed", [RunAgain, ContactSupport]);
    }

    /// <summary>
    /// Has its own 5 s limit that is not linked to the check budget; any exception, including
    /// cancellation, becomes a single "Unavailable:" line with the exception message.
    /// </summary>
    private async Task<IcmDiagnosticsSectionDto> SectionAsync(
        string title, Func<CancellationToken, Task<IEnumerable<string>>> lines)
    {
        using var cts = new CancellationTokenSource(CheckTimeout);
        try
        {
            return new IcmDiagnosticsSectionDto(title, (await lines(cts.Token)).ToList());
        }
        catch (Exception ex)
        {
            // Diagnostics are a bonus. A query that fails comes back as a single explanatory line rather than taking the page down.
            _logger.LogWarning("[{ClassName}] {Section} details failed: {ExceptionMessage}", nameof(IcmConnectionTestService), title, ex.Message);
            return new IcmDiagnosticsSectionDto(title, new[] { "Unavailable: " + ex.Message });
        }
    }

    private async Task<IEnumerable<string>> RecentProblemLinesAsync(CancellationToken ct)
    {
        // Asks the client for 10 activity events; the other arguments are passed through
        // unchanged.
        var recent = await _icmClient.GetActivityAsync(true, 10, 0, false, false, ct);
        var lines = recent.Events.Select(e =>
        {
            // Only the first line of a multi-line detail is kept; a null detail drops the
            // parentheses entirely.
            var firstLine = e.Detail?.Split('\n')[0];
            return $"{Utc(e.Time)}  {e.Message}{(firstLine is null ? "" : $" ({firstLine})")}";
        }).ToList();
        // Order of fallbacks: events if any; otherwise the stopped-service note when the reply was
        // partial; otherwise "None".
        return lines.Count > 0 ? lines : recent.Partial ? new[] { "Unavailable while the Transmission service is stopped" } : new[] { "None" };
    }

    private async Task<IEnumerable<string>> ReplicationLinesAsync(CancellationToken ct)
    {
        var state = await _mediator.Send(new GetIcmReplicationStateQuery(10), ct);

        // The newest row is the last change applied from shore.
        var lastApplied = state.RecentFromShore.FirstOrDefault()?.ProcessedAt;

        // Two summary lines always appear; the to-shore line adds "since" only when an oldest time
        // is known.
        var lines = new List<string>
        {
            $"From shore: last applied {(lastApplied is { } at ? Utc(at) : "never")} · {state.FromShoreFilesWaiting} files waiting",
            state.ToShoreWaiting == 0
                ? "To shore: nothing waiting"
                : $"To shore: {state.ToShoreWaiting} waiting" +
                  (state.ToShoreOldest is { } oldest ? $" since {Utc(oldest)}" : ""),
        };

        // The per-change list is added only when there is at least one recent change.
        if (state.RecentFromShore.Count > 0)
        {
            lines.Add("Last applied from shore:");
            lines.AddRange(state.RecentFromShore.Select(c => $"  {Utc(c.ProcessedAt)}  {DescribeChange(c.Source, c.Change)}"));
        }

        return lines;
    }

    /// <summary>
    /// Turns a change record into a short label. The table name is the source after the first dot
    /// with two more characters dropped and "DV" prefixed. Example: "X.ABorder" gives dot 1 and
    /// slice "order", so "DVorder". With no dot, too short a source, or null, the raw source or "?"
    /// is used instead.
    /// </summary>
    public static string DescribeChange(string? source, string? change)
    {
        var dot = source?.IndexOf('.') ?? -1;
        var table = dot < 0 || source!.Length <= dot + 3
            ? source ?? "?"
            : "DV" + source[(dot + 3)..];

        var (verb, firstPair, rest) = (change ?? "").Split('|') switch
        {
            ["U", var set, var where, ..] => ("Update", set, where),
            ["D", var first, var second, ..] => ("Delete", first, second),
            ["I", var pair, ..] when pair.Split(':', 2) is [var col, var val] => ("Insert", col, val),
            ["I", ..] => ("Insert", (string?)null, (string?)null),
            _ => ("Change", null, null),
        };

        // The key appears only when the last part parses as a long. Example: "D|ORDER_ID|15" gives
        // "Delete DVorder (ORDER_ID=15)".
        var key = long.TryParse(rest, out _) ? $" ({firstPair}={rest})" : "";

        return $"{verb} {table}{key}";
    }

    private async Task<IEnumerable<string>> NetworkControlLinesAsync(CancellationToken ct)
    {
        var enabled = await _mediator.Send(new GetNetworkControlIsEnabledQuery(), ct);
        // When network control is off, gateways are not queried at all.
        if (!enabled)
        {
            return new[] { "Not used: the default carrier is used" };
        }

        var (gateways, error) = await _mediator.Send(new GetNetworkControlGateways(), ct);
        // A failed gateway query gives a single line instead of throwing, so the section stays
        // readable.
        if (error is not null)
        {
            return new[] { $"No answer from Network Control: {error.Message}" };
        }

        // Gateways are listed by ascending priority. Online is three-state (true, false, unknown),
        // and an override expiry is shown only for overridden gateways.
        var lines = gateways.OrderBy(g => g.Priority).Select(g =>
        {
            var state = g.Online == true ? "online" : g.Online == false ? "offline" : "state unknown";
            var disabled = g.Approved ? "" : " · disabled";
            var overridden = g.Overridden == true ? $" · override{(g.OverrideExpiration is { } until ? $" until {Utc(until)}" : "")}" : "";
            return $"{g.Name} ({g.GatewayIp}) · {state} · priority {g.Priority}{disabled}{overridden}";
        }).ToList();

        return lines.Count > 0 ? lines : new[] { "No gateways" };
    }

    /// <summary>
    /// An iterator: nothing runs until SectionAsync calls ToList, so any exception here is raised
    /// inside that try and caught there.
    /// </summary>
    private IEnumerable<string> SystemLines()
    {
        var now = DateTime.UtcNow;

        yield return $"Server: {Environment.MachineName} · {RuntimeInformation.OSDescription}";
        yield return $"Server time: {Utc(now)} · time zone {TimeZoneInfo.Local.Id}";
        // TickCount64 counts milliseconds since the system started, so it gives the time since the
        // last restart.
        yield return $"Last Windows restart: {FormatSpan(TimeSpan.FromMilliseconds(Environment.TickCount64))} ago";

        // The process handle is disposed once enumeration moves past this block.
        using (var process = Process.GetCurrentProcess())
        {
            yield return $"Ship API up: {FormatSpan(now - process.StartTime.ToUniversalTime())}";
        }

        // Uses the drive holding the application's base directory; if no root can be found, the
        // disk line is left out.
        var root = Path.GetPathRoot(AppContext.BaseDirectory);
        if (!string.IsNullOrEmpty(root))
        {
            var drive = new DriveInfo(root);
            // Sizes are in decimal gigabytes (1e9 bytes) and formatted in invariant culture, so
            // the decimal separator is always '.'.
            yield return FormattableString.Invariant($"Disk {drive.Name}: {drive.AvailableFreeSpace / 1e9:0.0} GB free of {drive.TotalSize / 1e9:0.0} GB");
        }
    }

    /// <summary>
    /// Status is one of "pass", "warn" or "fail"; Run itself also produces "skip" rows.
    /// </summary>
    private record Outcome(string Status, string Result, string[]? Fix = null, string? Detail = null);

    /// <summary>
    /// Pass takes a detail; Fail and Warn take fix texts, and their detail is added afterwards with
    /// `with`.
    /// </summary>
    private static Outcome Pass(string result, string? detail = null) => new("pass", result, Detail: detail);
    private static Outcome Fail(string result, params string[] fix) => new("fail", result, fix);
    private static Outcome Warn(string result, params string[] fix) => new("warn", result, fix);

    private Outcome CheckService()
    {
        var snapshot = _tracker.GetSnapshot();

        // The result shows only the HH:mm of the disconnect time, while the detail gives the full
        // timestamp.
        if (!snapshot.ClientConnected)
        {
            return Fail(
                snapshot.ClientDisconnectedAt is { } clock ? FormattableString.Invariant($"Not connected since {clock:HH:mm}") : "Not connected",
                RestartService, "If it stops again, check Event Viewer › Application.")
                with
                {
                    // With no recorded disconnect, the process start time is shown as the last
                    // point since which the client was not seen.
                    Detail = snapshot.ClientDisconnectedAt is { } disconnectedAt
                        ? $"Disconnected: {Utc(disconnectedAt)}"
                        : $"Not seen since the Ship API started: {Utc(Process.GetCurrentProcess().StartTime.ToUniversalTime())}",
                };
        }

        var detail = Lines(
            snapshot.ClientConnectedAt is { } connectedAt ? $"Connected since: {Utc(connectedAt)}" : null,
            snapshot.LastClientMessageAt is { } lastMessageAt ? $"Last message: {Utc(lastMessageAt)}" : null);

        // Silence is measured from the last message, or from the connection time if no message has
        // arrived, against the tracker's ServerTime.
        var silentFor = (snapshot.LastClientMessageAt ?? snapshot.ClientConnectedAt) is { } last
            ? snapshot.ServerTime - last
            : (TimeSpan?)null;

        // Built before the comparison; when silentFor is null its text would read 0 min, but it is
        // not used because null never exceeds the threshold.
        var silent = Warn($"Running, silent for {(int)silentFor.GetValueOrDefault().TotalMinutes} min",
            "Check the network checks below.", RestartServiceIfPassing);

        // Example: last message 30 min ago gives 30 > 25, so "Running, silent for 30 min"; both
        // branches carry the same detail.
        return (silentFor > SilentWarningAge ? silent : Pass("Running")) with { Detail = detail };
    }

    private async Task<Outcome> CheckLink(CancellationToken ct)
    {
        // WaitAsync lets the timeout end the check even if the service call ignores the token.
        var id = await _lanvoTecClientService.GetInstallationId(ct).WaitAsync(ct);

        // An empty GUID means no installation id has been assigned; otherwise the result shows the
        // first four characters and the detail shows the full id.
        return id == Guid.Empty
            ? Fail("Not activated", "Activate Garrato Link with the code from Garrato support.")
            : Pass($"Running · installation {id.ToString()[..4]}…", $"Installation id: {id}");
    }

    private async Task<Outcome> CheckCloudLink(CancellationToken ct)
    {
        // WaitAsync enforces the timeout even if the call does not observe the token.
        var connected = await _lanvoTecClientService.GetConnectionStatus(ct).WaitAsync(ct);

        return connected
            ? Pass("Connected")
            : Fail("Not connected", CheckCarrierUp, "Allow outbound TCP 443 from the Garrato server.", RestartLink);
    }

    /// <summary>
    /// Arms are tried in order: timeout, then a refused connection anywhere in the inner-exception
    /// chain, then an HTTP status, then anything else. It never returns null.
    /// </summary>
    private static Outcome? LinkError(Exception ex) => ex switch
    {
        TimeoutException => Fail("No response", RestartLink),
        _ when SocketErrorOf(ex) == SocketError.ConnectionRefused => Fail("Not running", RestartLink),
        HttpRequestException { StatusCode: { } code } => Fail($"Error (HTTP {(int)code})", RestartLink, ContactSupport),
        _ => Fail("Not reachable", RestartLink),
    };

    private async Task<Outcome> CheckCarrier(IPAddress? serverAddress, CancellationToken ct)
    {
        var networkControl = await _mediator.Send(new GetNetworkControlIsEnabledQuery(), ct);
        // Only an IPv4 address is passed as the destination; IPv6 or a missing address asks about
        // the default destination.
        var destination = serverAddress?.AddressFamily == AddressFamily.InterNetwork ? serverAddress.ToString() : null;

        var (carrier, error) = await _mediator.Send(
            new GetCurrentCarrierQuery { ForServer = true, DestinationIp = destination }, ct);

        var source = $"Source: {(networkControl ? "Network Control" : "Default carrier")}\n" +
                     $"Asked for: this Garrato server → {destination ?? "default destination"}";

        // Without network control, any error means no default carrier. With it, a 503 means no
        // response and any other error means an unreadable reply.
        if (error is not null)
        {
            var outcome = !networkControl
                ? Warn("No default carrier", SelectDefaultCarrier)
                : error.StatusCode == HttpStatusCode.ServiceUnavailable
                    ? NetworkControlNotResponding
                    : Warn("Unreadable Network Control reply", RestartDuaCore, ContactSupport);

            return outcome with { Detail = $"{source}\nError: {error.Message}" };
        }

        // No error and no carrier: the advice depends on which source was asked.
        if (carrier is null)
        {
            var outcome = networkControl
                ? Warn("Unknown carrier from Network Control", "Check the carrier setup in Network Control.")
                : Warn("Default carrier missing", SelectDefaultCarrier);

            return outcome with { Detail = source };
        }

        var identifiers = $"carrier vessel id {carrier.Id}, carrier id {carrier.CarrierId}";
        var resolvedBy = networkControl ? "Network Control" : "default carrier";
        // The result names the carrier and its source; the detail adds both ids and the query that
        // produced it.
        return Pass($"{carrier.Carrier} · {resolvedBy}", $"Carrier: {carrier.Carrier} ({identifiers})\n{source}");
    }

    private Outcome CheckOutbound(IReadOnlyList<IcmConnectionCheckDto> earlierChecks)
    {
        var snapshot = _tracker.GetSnapshot();
        // A missing outbox reading is a warning, not a failure.
        if (snapshot.Outbound is not { } outbound)
        {
            return Warn("Outbox unreadable", "Check the Oracle database service on the Garrato server.");
        }

        var approval = outbound.NeedsApproval > 0 ? $" · {outbound.NeedsApproval} awaiting approval" : "";

        // The oldest time is ignored when nothing is waiting, so an empty outbox always passes.
        var oldestQueued = outbound.Waiting > 0 ? outbound.OldestQueuedAt : null;

        var detail = Lines(
            $"Waiting: {outbound.Waiting}",
            oldestQueued is { } oldest ? $"Oldest: {Utc(oldest)}" : null,
            $"Awaiting approval: {outbound.NeedsApproval}");

        // An unknown oldest time counts as age zero. Example: 3 waiting with the oldest queued 12
        // min ago gives 12 > 10, so "3 in outbox · 12 min".
        var age = oldestQueued is { } queued ? snapshot.ServerTime - queued : TimeSpan.Zero;
        if (age <= OutboundWarningAge)
        {
            var result = outbound.Waiting == 0 ? "Empty" : $"{outbound.Waiting} in outbox";
            return Pass(result + approval, detail);
        }

        // Any earlier failure, remote network checks included, puts "fix the failing checks" at
        // the top of the advice.
        var serviceProblem = earlierChecks.Any(c => c.Status == "fail");

        string[] fix = serviceProblem
            ? ["Fix the failing checks above.", UseSyncNow,
               "Check Mail Management for mail too large or awaiting approval."]
            : [UseSyncNow, "Check Mail Management for mail too large or awaiting approval.",
               "If it persists, restart the GarratoTransmissionClient service."];

        return Warn($"{outbound.Waiting} in outbox · {(int)age.TotalMinutes} min{approval}", fix) with { Detail = detail };
    }

    private Outcome CheckLastSync(IReadOnlyList<IcmConnectionCheckDto> earlierChecks)
    {
        var snapshot = _tracker.GetSnapshot();
        var lastSuccess = snapshot.LastSuccessfulCheckAt;

        var detail = Lines(
            $"Last sync: {(lastSuccess is { } success ? Utc(success) : "none since the Ship API started")}",
            snapshot.ClientConnectedAt is { } connected ? $"Service connected since: {Utc(connected)}" : null);

        // Falls back to the connection time. With neither, silence is null and the result is the
        // pass "Waiting for first sync".
        var referenceTime = lastSuccess ?? snapshot.ClientConnectedAt;
        var silence = referenceTime is { } reference ? snapshot.ServerTime - reference : (TimeSpan?)null;
        var silenceText = $"No sync for {(int)silence.GetValueOrDefault().TotalMinutes} min";

        // True when either link check failed; it switches the advice to fixing the link first.
        var linkStatusUnknown = earlierChecks.Any(c =>
            (c.Id is "link" or "cloudLink") && c.Status == "fail");

        // Only a silence over 25 min warns, split by whether the client is connected and whether a
        // link check failed. Example: last sync 5 min ago passes with FormatAgo's "5 min ago".
        var status = silence > SilentWarningAge
            ? snapshot.ClientConnected
                ? (linkStatusUnknown
                    ? Warn($"{silenceText} · offline", FixLinkFirst)
                    : Warn($"{silenceText} · online", UseSyncNow,
                        "Check the network checks above for a blocking proxy.", RestartServiceIfPassing))
                : Warn($"{silenceText} · service stopped", RestartService)
            : Pass(lastSuccess is null ? "Waiting for first sync" : FormatAgo(snapshot.ServerTime - lastSuccess.Value));

        return status with { Detail = detail };
    }

    /// <summary>
    /// Walks the inner-exception chain and returns the code of the first SocketException, or null
    /// if there is none.
    /// </summary>
    private static SocketError? SocketErrorOf(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is SocketException se)
            {
                return se.SocketErrorCode;
            }
        }

        return null;
    }

    private static string ErrorDetail(Exception ex)
    {
        // A known HttpRequestError category is preferred; otherwise a socket error name anywhere
        // in the chain; otherwise just the message.
        if (ex is HttpRequestException { HttpRequestError: not HttpRequestError.Unknown } http)
        {
            return $"{http.HttpRequestError}: {ex.Message}";
        }

        return SocketErrorOf(ex) is { } socket ? $"{socket}: {ex.Message}" : ex.Message;
    }

    /// <summary>
    /// Formats the value as given without converting it; the " UTC" suffix is plain text.
    /// </summary>
    private static string Utc(DateTime time) => FormattableString.Invariant($"{time:yyyy-MM-dd HH:mm:ss} UTC");

    /// <summary>
    /// Drops null and empty entries so optional lines disappear without leaving blank lines.
    /// </summary>
    private static string Lines(params string?[] lines) => string.Join("\n", lines.Where(l => !string.IsNullOrEmpty(l)));

    /// <summary>
    /// Shows the largest whole unit plus the next one down. Example: 26 h 30 min gives TotalDays
    /// 1.1, so "1 days 2 h"; spans under a minute, negative ones included, fall to seconds.
    /// </summary>
    private static string FormatSpan(TimeSpan span)
    {
        return span switch
        {
            { TotalDays: >= 1 } => $"{(int)span.TotalDays} days {span.Hours} h",
            { TotalHours: >= 1 } => $"{(int)span.TotalHours} h {span.Minutes} min",
            { TotalMinutes: >= 1 } => $"{(int)span.TotalMinutes} min",
            _ => $"{(int)span.TotalSeconds} s",
        };
    }

    /// <summary>
    /// Under a minute reads "Just now", a day or more shows whole days only, and anything between
    /// uses FormatSpan, e.g. 90 min gives "1 h 30 min ago".
    /// </summary>
    private static string FormatAgo(TimeSpan age) => age switch
    {
        { TotalMinutes: < 1 } => "Just now",
        { TotalDays: >= 1 } => $"{(int)age.TotalDays} days ago",
        _ => $"{FormatSpan(age)} ago",
    };
}
