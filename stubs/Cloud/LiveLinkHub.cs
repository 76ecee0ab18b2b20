// Stand-in for the cloud platform's LiveLink hub: SignalR (MessagePack or JSON), server-to-client
// "Notify" only. The bearer token is checked before the hub is reached (see Program.cs).
using Microsoft.AspNetCore.SignalR;

namespace Cloud;

public class NotifyDto
{
    public string Topic { get; set; }
    public string Message { get; set; }
    public string[] ServiceNames { get; set; }
}

public class LiveLinkHub(CloudState state) : Hub
{
    public override Task OnConnectedAsync()
    {
        Interlocked.Increment(ref state.LiveLinkConnections);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception exception)
    {
        Interlocked.Decrement(ref state.LiveLinkConnections);
        return base.OnDisconnectedAsync(exception);
    }
}
