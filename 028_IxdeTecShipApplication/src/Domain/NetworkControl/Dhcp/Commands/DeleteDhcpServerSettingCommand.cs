using IxdeTec.Ship.Application.Dtos.NetworkControl;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Commands;

public class DeleteDhcpServerSettingCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
}
