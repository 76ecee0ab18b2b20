/*
 * Answers whether Network Control is enabled by asking INetworkControlClient rather than the
 * database.
 */
using IxdeTec.Ship.Application.Services.NetworkControl;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Queries;

/// <summary>Whether Network Control is enabled on the ship.</summary>
public class GetNetworkControlIsEnabledQuery : IRequest<bool>
{
}

public class GetNetworkControlIsEnabledHandler(INetworkControlClient ncClient) : IRequestHandler<GetNetworkControlIsEnabledQuery, bool>
{
    public async Task<bool> Handle(GetNetworkControlIsEnabledQuery query, CancellationToken cancellationToken)
    {
        // The second tuple element is discarded, so only the flag reaches the caller.
        var (enabled, _) = await ncClient.IsEnabledAsync(cancellationToken);
        return enabled;
    }
}
