/*
 * Relays MediatR requests to a local service over TCP. Send opens a new connection for each
 * request line, reads one answer line and splits it into words, which each handler reads by index.
 * Backup and restore starts go through Start, which turns an OK answer into a job id and any other
 * answer into a reason. The two state handlers push changes to a WebSocket through Stream, which
 * polls the service every half second. Each SocketException is logged and turned into a
 * ServiceUnavailable result by Unreachable, except in the restore progress handler, which returns
 * false.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using IxdeTec.Ship.Application.Domain.Imap.Queries;
using IxdeTec.Ship.Application.Domain.IMAP.Queries;
using IxdeTec.Ship.Application.Dtos.Imap;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Application.Domain.Imap;

/// <summary>
/// Backup and restore of the IMAP store are the work of the "startpack" service, reached over plain
/// text lines on TCP (TelnetSettings): one request line, one answer line (see stubs/StartPack).
/// The service reports each finished job in DV_STARTPACKREPORT.
/// </summary>
public class StartPackHandler(ILogger<StartPackHandler> logger) :
    IRequestHandler<ImapBackup, (ImapResponseDto, ErrorResult)>,
    IRequestHandler<ImapRestore, (ImapResponseDto, ErrorResult)>,
    IRequestHandler<GetImapBackupFilesQuery, (IEnumerable<ImapBackupFileDto>, ErrorResult)>,
    IRequestHandler<GetImapRestoreState, (long progress, ErrorResult error)>,
    IRequestHandler<GetImapBackupState, (bool running, ErrorResult error)>,
    IRequestHandler<ImapRestoreProgress, bool>
{
    /// <summary>
    /// One static instance is shared by all handler instances. Its LocalIp, Port and Timeout are
    /// used for every connection.
    /// </summary>
    private static readonly TelnetSettings Settings = new();
    /// <summary>
    /// The wait between polls in Stream, so at most about two polls per second unless the client
    /// sends something first.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    public Task<(ImapResponseDto, ErrorResult)> Handle(ImapBackup request, CancellationToken cancellationToken)
        => Start("BACKUP", cancellationToken);

    /// <summary>
    /// The archive path follows a single space on the same request line.
    /// </summary>
    public Task<(ImapResponseDto, ErrorResult)> Handle(ImapRestore request, CancellationToken cancellationToken)
        => Start("RESTORE " + request.ArchivePath, cancellationToken);

    public async Task<(IEnumerable<ImapBackupFileDto>, ErrorResult)> Handle(GetImapBackupFilesQuery request, CancellationToken cancellationToken)
    {
        try
        {
            // Send turns a FILES answer into "FILES" followed by the tab-separated paths, and
            // [1..] drops the marker. Empty entries, such as from a trailing tab, are skipped.
            // Example: "FILES /a/b.tar\t/c/d.tar" gives Path "/a" and FileName "b.tar", then "/c"
            // and "d.tar".
            var answer = await Send("LIST", cancellationToken);
            return ErrorResult.Success<IEnumerable<ImapBackupFileDto>>(answer[1..]
                .Where(path => path.Length > 0)
                .Select(path => new ImapBackupFileDto { Path = Path.GetDirectoryName(path)!, FileName = Path.GetFileName(path) })
                .ToList());
        }
        catch (SocketException e)
        {
            return ErrorResult.Failure<IEnumerable<ImapBackupFileDto>>(Unreachable(e));
        }
    }

    public async Task<(long progress, ErrorResult error)> Handle(GetImapRestoreState request, CancellationToken cancellationToken)
    {
        try
        {
            // The restore progress is the fourth word (index 3) of the STATE answer. Words 1 and 2
            // are the backup and restore flags read by the GetImapBackupState handler.
            return ErrorResult.Success(long.Parse((await Send("STATE", cancellationToken))[3]));
        }
        catch (SocketException e)
        {
            return ErrorResult.Failure<long>(Unreachable(e));
        }
    }

    /// <summary>Sends whether a backup or restore is running (ImapOnGoingDto) on each change, until the client closes.</summary>
    public async Task<(bool running, ErrorResult error)> Handle(GetImapBackupState request, CancellationToken cancellationToken)
    {
        // Lives in the closure across polls, so only changes are sent. Starting at null makes the
        // first poll always send.
        ImapOnGoingDto last = null;
        try
        {
            await Stream(request.Websocket, async () =>
            {
                var state = await Send("STATE", cancellationToken);
                var now = new ImapOnGoingDto { BackupOngoing = state[1] == "1", RestoreOngoing = state[2] == "1" };
                var changed = last == null || last.BackupOngoing != now.BackupOngoing || last.RestoreOngoing != now.RestoreOngoing;
                last = now;
                // Never reports done, so the stream ends only when the client sends or closes, or
                // the socket leaves the Open state.
                return (changed ? now : null, false);
            }, cancellationToken);
        }
        catch (SocketException e)
        {
            return ErrorResult.Failure<bool>(Unreachable(e));
        }
        // The last backup flag seen, or false if no poll completed.
        return ErrorResult.Success(last?.BackupOngoing ?? false);
    }

    /// <summary>Sends the progress of the restore (ImapProgressDto) on each change, until it has ended.</summary>
    public async Task<bool> Handle(ImapRestoreProgress request, CancellationToken cancellationToken)
    {
        // The last raw PROGRESS answer; an identical answer sends nothing.
        string last = null;
        try
        {
            await Stream(request.WebSocket, async () =>
            {
                // STATE is asked as well because the end of the restore is read from its restore
                // flag. Each poll therefore opens two connections.
                var state = await Send("STATE", cancellationToken);
                var progress = (await Send("PROGRESS", cancellationToken)).ToList();
                // A restore other than the one asked for is not reported.
                if (progress[1] != request.Id.ToString())
                    return (null, true);
                // Comparing the whole joined line means a change in any word, message text
                // included, triggers a send.
                var line = string.Join(' ', progress);
                // Example: words "W 7 2 5 130 900 unpacking x" for restore 7 give CurrentArchive
                // 2, TotalArchives 5, Progress 130, TotalMessages 900 and Message "unpacking x".
                var dto = line == last ? null : new ImapProgressDto
                {
                    CurrentArchive = long.Parse(progress[2]),
                    TotalArchives = long.Parse(progress[3]),
                    Progress = long.Parse(progress[4]),
                    TotalMessages = long.Parse(progress[5]),
                    Message = string.Join(' ', progress.Skip(6))
                };
                last = line;
                // Done once the restore flag is "0". Stream sends the value before checking done,
                // so the final progress still reaches the client.
                return (dto, state[2] == "0");
            }, cancellationToken);
            return true;
        }
        catch (SocketException e)
        {
            logger.LogError(e, "IMAP backup service not reachable");
            // This request returns only a bool, so the failure is only logged here and not turned
            // into an ErrorResult.
            return false;
        }
    }

    /// <summary>Polls the service, sending each new value, until the poll says done or the client closes; then closes.</summary>
    private static async Task Stream<T>(WebSocket socket, Func<Task<(T value, bool done)>> poll, CancellationToken cancellationToken)
    {
        // A single receive is started once. Its completion (any client message, including a close
        // frame) ends the loop. The 256 received bytes are never read.
        var receive = socket.ReceiveAsync(new byte[256], cancellationToken);
        while (socket.State == WebSocketState.Open && !receive.IsCompleted)
        {
            var (value, done) = await poll();
            if (value != null)
            {
                // Web defaults give camelCase property names.
                var json = JsonSerializer.SerializeToUtf8Bytes(value, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                await socket.SendAsync(json, WebSocketMessageType.Text, true, cancellationToken);
            }
            // Checked after sending, so the last value is delivered before the loop stops.
            if (done)
                break;
            // Waits for the poll interval or a client message, whichever comes first.
            await Task.WhenAny(receive, Task.Delay(PollInterval, cancellationToken));
        }
        // After a client close frame the state is CloseReceived, and CloseAsync then answers it to
        // finish the close handshake.
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken);
    }

    private async Task<(ImapResponseDto, ErrorResult)> Start(string request, CancellationToken cancellationToken)
    {
        try
        {
            var answer = await Send(request, cancellationToken);
            // Only an unreachable service is an ErrorResult failure. A refusal is a successful
            // result with Success false. Example: "BUSY backup running" gives Reason "backup
            // running".
            return answer[0] == "OK"
                ? ErrorResult.Success(new ImapResponseDto { Id = long.Parse(answer[1]), Success = true })
                : ErrorResult.Success(new ImapResponseDto { Success = false, Reason = string.Join(' ', answer.Skip(1)) });
        }
        catch (SocketException e)
        {
            return ErrorResult.Failure<ImapResponseDto>(Unreachable(e));
        }
    }

    private ErrorResult Unreachable(SocketException e)
    {
        // Logs the endpoint and gives ServiceUnavailable to the caller.
        logger.LogError(e, "IMAP backup service not reachable on {Ip}:{Port}", Settings.LocalIp, Settings.Port);
        return ErrorResult.Failure(HttpStatusCode.ServiceUnavailable, "IMAP backup service not reachable");
    }

    /// <summary>One request line and its answer, split on spaces (LIST answers are split on tabs).</summary>
    private static async Task<string[]> Send(string request, CancellationToken cancellationToken)
    {
        // A new client per call, disposed on return, so each request line has its own connection.
        // Timeout is in milliseconds, both here and in CancelAfter.
        using var client = new TcpClient { ReceiveTimeout = Settings.Timeout, SendTimeout = Settings.Timeout };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked token cancels the connect, the write and the read once Timeout has passed, or
        // earlier if the caller cancels.
        timeout.CancelAfter(Settings.Timeout);
        await client.ConnectAsync(Settings.LocalIp, Settings.Port, timeout.Token);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(request + "\n"), timeout.Token);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // A null line means the service closed the connection without answering. It is raised as a
        // SocketException so that callers treat it as unreachable.
        var answer = await reader.ReadLineAsync(timeout.Token) ?? throw new SocketException((int)SocketError.ConnectionReset);
        // "FILES " is 6 characters, so the rest is split on tabs. A bare "FILES" gives just
        // ["FILES"]. Other answers are split on single spaces, so two spaces in a row give an
        // empty word.
        return answer.StartsWith("FILES") ? ["FILES", .. answer.Length > 6 ? answer[6..].Split('\t') : []] : answer.Split(' ');
    }
}
