using IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Firewall.Commands;

public class CreateFirewallCommand : IRequest<(long?, ErrorResult)>
{
    public CreateFirewallDto Firewall { get; set; }
}
