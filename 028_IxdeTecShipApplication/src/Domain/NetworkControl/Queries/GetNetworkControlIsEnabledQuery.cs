using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Queries;

/// <summary>Whether Network Control is enabled on the ship.</summary>
public class GetNetworkControlIsEnabledQuery : IRequest<bool>
{
}
