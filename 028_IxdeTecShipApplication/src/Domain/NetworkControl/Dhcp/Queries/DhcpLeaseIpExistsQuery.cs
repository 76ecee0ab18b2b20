using IxdeTec.Ship.Application.Dtos.NetworkControl;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Queries;

/// <summary>Whether another lease (not Id) already has the address.</summary>
public class DhcpLeaseIpExistsQuery : IRequest<bool>
{
    public long Id { get; set; }
    public string Ip { get; set; }
}
