using IxdeTec.Ship.Application.Dtos.NetworkControl;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Commands;

public class CreateDhcpServerSettingCommand : IRequest<ErrorResult>
{
    public DhcpServerSettingDto Setting { get; set; }
}
