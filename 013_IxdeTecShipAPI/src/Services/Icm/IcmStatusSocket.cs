using System.Net.WebSockets;
using System.Text;

namespace IxdeTec.Ship.API.Services.Icm;

/// <summary>
/// Drives the live-connection websocket: a message is sent each time the loop fires, as text and
/// in a single piece.
/// </summary>
public static class IcmStatusSocket
{
    /// <summary>
    /// How often an idle connection is sent the current message anyway, as a keep-alive.
    /// </summary>
    public static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(20);

    /// <summary>
    /// How long a graceful close may take before the socket is given up on.
    /// </summary>
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(2);

    /// <param name="socket">An accepted websocket.</param>
    /// <param name="nextMessage">Produces the JSON to send.</param>
    public static async Task RunAsync(WebSocket socket, CoalescingTriggerLoop loop, Func<Task<string>> nextMessage,
        CancellationToken requestAborted, CancellationToken applicationStopping)
    {
        // The linked source ends the loop on either signal, but the send itself waits only on
        // requestAborted, so shutdown stops the loop between messages rather than cutting a frame
        // in half.
        using var stopping = CancellationTokenSource.CreateLinkedTokenSource(requestAborted, applicationStopping);
        try
        {
            await loop.RunAsync(async _ =>
            {
                // The message is built fresh on each tick, so a heartbeat always carries the
                // current state rather than a cached one.
                var bytes = Encoding.UTF8.GetBytes(await nextMessage());
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true,
                    requestAborted);
            }, Heartbeat, stopping.Token);
        }
        catch (Exception) when (requestAborted.IsCancellationRequested || applicationStopping.IsCancellationRequested)
        {
            // Shutdown or a dead connection, which is the expected way for this to end.
        }
        catch (WebSocketException)
        {
            // A connection that closed without the closing handshake.
        }
        finally
        {
            try
            {
                // Only an open socket gets the closing handshake; one the client closed or aborted
                // goes straight to disposal.
                if (socket.State == WebSocketState.Open)
                {
                    // Bounded so a client that never answers the close cannot hold shutdown for
                    // longer than two seconds.
                    using var closeTimeout = new CancellationTokenSource(CloseTimeout);
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, closeTimeout.Token);
                }
                // Disposal happens whether or not the close succeeded, and any failure in either
                // is swallowed by the catch below.
                socket.Dispose();
            }
            catch (Exception)
            {
                // The client may have already gone away, which is the expected end.
            }
        }
    }
}
