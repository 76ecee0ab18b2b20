/*
 * MediatR request asking to move the rule with this Id one rank up or down.
 */
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.HttpProxy.Rule.Commands
{
    public class ChangeHttpProxyRuleRankCommand : IRequest<ErrorResult>
    {
        public long Id { get; set; }
        public ChangeRankAction Action { get; set; }
    }
}
