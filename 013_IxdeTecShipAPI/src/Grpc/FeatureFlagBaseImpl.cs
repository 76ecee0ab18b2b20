/*
 * Reports whether a named feature flag is enabled by sending the name to a MediatR query and
 * returning its boolean as the reply's Enabled field, with the call's cancellation token passed
 * along.
 */
using IxdeTec.Client.FeatureFlag;
using IxdeTec.Ship.Application.Domain.FeatureFlag;
using Grpc.Core;
using MediatR;

namespace IxdeTec.Ship.API.Grpc;

public class FeatureFlagBaseImpl : FeatureFlag.FeatureFlagBase
{
    private readonly IMediator _mediator;

    public FeatureFlagBaseImpl(IMediator mediator)
    {
        _mediator = mediator;
    }

    public override async Task<GetFeatureFlagValueReply> GetFeatureFlagValue(GetFeatureFlagValueRequest request,
        ServerCallContext context)
    {
        var isEnabled = await _mediator.Send(new IsFeatureFlagEnabledQuery
        {
            FeatureFlagName = request.FeatureFlagName
        }, context.CancellationToken);

        return new GetFeatureFlagValueReply { Enabled = isEnabled };
    }
}
