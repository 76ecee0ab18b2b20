using IxdeTec.Ship.Application.Dtos.NetworkControl;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Queries;

public class GetDhcpLeasesShipQuery : IRequest<IEnumerable<DhcpLeaseDto>>
{
}
