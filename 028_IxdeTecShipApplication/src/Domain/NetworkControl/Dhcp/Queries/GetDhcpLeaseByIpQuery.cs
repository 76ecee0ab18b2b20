/*
 * MediatR request carrying a list of IP addresses; its handler replies with the DHCP leases stored
 * for them.
 */
using System.Collections.Generic;

using IxdeTec.Ship.Application.Dtos.NetworkControl;

using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Queries;

public record GetDhcpLeaseByIpQuery(IEnumerable<string> IpAddresses) :
    IRequest<IEnumerable<DhcpLeaseDto>>;
