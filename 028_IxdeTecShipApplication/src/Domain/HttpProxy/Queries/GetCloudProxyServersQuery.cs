/*
 * Parameterless MediatR request whose handler answers with CloudProxyServerDto items.
 */
using IxdeTec.Ship.Application.Dtos.HttpProxy;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.HttpProxy.Queries;

public class GetCloudProxyServersQuery : IRequest<IEnumerable<CloudProxyServerDto>>
{
}
