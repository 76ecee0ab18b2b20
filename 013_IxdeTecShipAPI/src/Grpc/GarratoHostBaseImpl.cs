/*
 * Streams the Garrato hosts to the caller, one message per host, after loading them all through a
 * single MediatR query.
 */
using IxdeTec.Client.GarratoHost;
using IxdeTec.Ship.Application.Domain.Carrier.Queries;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using MediatR;

namespace IxdeTec.Ship.API.Grpc;

public class GarratoHostBaseImpl : GarratoHost.GarratoHostBase
{
    private readonly IMediator _mediator;

    public GarratoHostBaseImpl(IMediator mediator)
    {
        _mediator = mediator;
    }

    public override async Task ListGarratoHosts(Empty request, IServerStreamWriter<GarratoHostReply> responseStream,
        ServerCallContext context)
    {
        var garratoHosts = await _mediator.Send(new ListGarratoHostsQuery());

        // Each write is awaited before the next, so hosts arrive in the order the query returned
        // them; an empty list ends the stream with no messages.
        foreach (var garratoHost in garratoHosts)
        {
            await responseStream.WriteAsync(new GarratoHostReply
            {
                Id = garratoHost.Id,
                Ip = garratoHost.Ip,
                Port = garratoHost.Port,
                Tls = garratoHost.TLS
            });
        }
    }
}
