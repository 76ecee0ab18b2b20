/*
 * MediatR request carrying the data for a new HTTP proxy rule, answered with an ErrorResult.
 */
using IxdeTec.Ship.Application.Dtos.HttpProxy.Rule;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.HttpProxy.Rule.Commands
{
    public class CreateHttpProxyRuleCommand : IRequest<ErrorResult>
    {
        public CreateHttpProxyRuleDto HttpProxyRule { get; set; }
    }
}
