/*
 * Returns the configuration value stored under a requested key by sending a GetConfigValue request
 * through MediatR, passing the call's cancellation token so an aborted client call can stop the
 * lookup.
 */
using IxdeTec.Client.Config;
using IxdeTec.Ship.Common.Domain.Queries;
using Grpc.Core;
using MediatR;

namespace IxdeTec.Ship.API.Grpc;

public class ConfigBaseImpl : Config.ConfigBase
{
    private readonly IMediator _mediator;

    public ConfigBaseImpl(IMediator mediator)
    {
        _mediator = mediator;
    }

    public override async Task<GetConfigValueReply> GetConfigValue(GetConfigValueRequest request, ServerCallContext context)
    {
        var value = await _mediator.Send(new GetConfigValue(request.Key), context.CancellationToken);

        return new GetConfigValueReply
        {
            Value = value
        };
    }
}
