using IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Firewall.Commands;

public class DeleteFirewallCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
}
