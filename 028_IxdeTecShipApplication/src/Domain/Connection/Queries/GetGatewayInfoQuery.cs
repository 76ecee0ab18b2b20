/*
 * Parameterless request for a list of GatewayInfoDto entries.
 */
using IxdeTec.Ship.Application.Dtos.Connection;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

public class GetGatewayInfoQuery : IRequest<IEnumerable<GatewayInfoDto>>
{
}
