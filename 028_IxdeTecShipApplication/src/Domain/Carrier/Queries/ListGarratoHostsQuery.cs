using IxdeTec.Ship.Application.Dtos.Carrier;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Carrier.Queries;

/// <summary>The Garrato hosts (DV_DUALOGHOST).</summary>
public class ListGarratoHostsQuery : IRequest<IEnumerable<HostDto>>
{
}
