using LanvoTec.Client.API.Infrastructure.Messages;
using MediatR;
using Microsoft.AspNetCore.SignalR;

namespace LanvoTec.Client.API.Infrastructure.ClientLink;

/// <summary>
/// The hub local programs connect to at /clientLink; it only pushes. Each connection is the user
/// named by its X-DP-CLIENT header (ClientLinkUserIdProvider).
/// </summary>
public class ClientLinkHub : Hub<IClientNotification>
{
    private readonly IMediator _mediator;

    public ClientLinkHub(IMediator mediator)
    {
        _mediator = mediator;
    }

    public override async Task OnConnectedAsync()
    {
        await base.OnConnectedAsync();
        await _mediator.Publish(new ClientConnectedMessage(Context.UserIdentifier));
    }

    public override async Task OnDisconnectedAsync(Exception exception)
    {
        await _mediator.Publish(new ClientDisconnectedMessage(Context.UserIdentifier));
        await base.OnDisconnectedAsync(exception);
    }
}

public class ClientLinkUserIdProvider : IUserIdProvider
{
    public string GetUserId(HubConnectionContext connection)
    {
        return connection.GetHttpContext()?.Request.Headers["X-DP-CLIENT"].ToString();
    }
}
