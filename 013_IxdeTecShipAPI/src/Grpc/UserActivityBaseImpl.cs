/*
 * Returns whether user activity auditing is enabled, reading the setting through a MediatR query
 * and reporting false when the query returns no configuration.
 */
using IxdeTec.Client.UserActivity;
using IxdeTec.Ship.Application.Domain.UserActivity.Queries;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using MediatR;

namespace IxdeTec.Ship.API.Grpc;

public class UserActivityBaseImpl : UserActivity.UserActivityBase
{
    private readonly IMediator _mediator;
    
    public UserActivityBaseImpl(IMediator mediator)
    {
        _mediator = mediator;
    }
    
    public override async Task<GetUserActivityConfigurationReply> GetUserActivityConfiguration(
        Empty request, ServerCallContext context)
    {
        // The call's cancellation token is passed so that a cancelled client request can stop the
        // lookup.
        var config = await _mediator.Send(new GetUserActivityConfigurationQuery(), context.CancellationToken);

        return new GetUserActivityConfigurationReply
        {
            UserActivityAuditEnabled = config?.UserActivityAuditEnabled ?? false
        };
    }
}
