using IxdeTec.Ship.Application.Infrastructure;

using MediatR;

namespace IxdeTec.Ship.Application.Domain.HttpProxy.Rule.Commands;

/// <summary>
/// Id selects the existing rule; HttpProxyRule carries the new values.
/// </summary>
public class EditHttpProxyRuleCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
    public Dtos.HttpProxy.Rule.CreateHttpProxyRuleDto HttpProxyRule { get; set; }
}
