using IxdeTec.Ship.Application.Dtos.HttpProxy.Rule;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.HttpProxy.Rule.Queries;

public class GetHttpProxyRulesQuery : IRequest<IEnumerable<HttpProxyRuleDto>>
{
}
