using IxdeTec.Ship.Application.Dtos.NetworkControl;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Queries;

public class GetDhcpServerSettingQuery : IRequest<(DhcpServerSettingDto, ErrorResult)>
{
    public long Id { get; set; }
}
