/*
 * Looks up the Kestrel port configured for a server name through a MediatR query and returns it in
 * the reply; the name is not validated here.
 */
using IxdeTec.Client.KestrelPort;
using IxdeTec.Ship.Application.Domain.Kestrel.Queries;
using Grpc.Core;
using MediatR;

namespace IxdeTec.Ship.API.Grpc;

public class KestrelPortImpl : KestrelPort.KestrelPortBase
{
    private readonly IMediator _mediator;

    public KestrelPortImpl(IMediator _mediator)
    {
        this._mediator = _mediator;
    }

    public override async Task<GetKestrelPortReply> GetKestrelPort(GetKestrelPortRequest request,
        ServerCallContext context)
    {
        var port = await _mediator.Send(new GetKestrelPortQuery(request.ServerName));

        return new GetKestrelPortReply { Port = port };
    }
}
