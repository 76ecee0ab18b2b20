using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.HttpProxy.Rule.Commands;

/// <summary>
/// Identifies the rule to delete by its rule id.
/// </summary>
public class DeleteHttpProxyRuleCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
}
