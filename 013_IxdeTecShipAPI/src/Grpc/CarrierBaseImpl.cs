/*
 * Answers which carrier is current for a destination IPv4 address by validating the address,
 * sending a MediatR query and turning any error result into a gRPC status.
 */
using IxdeTec.Client.Carrier;
using IxdeTec.Ship.API.Extensions;
using IxdeTec.Ship.Application.Domain.Carrier.Queries;
using Garrato.Grpc.Extensions;
using Grpc.Core;
using MediatR;

namespace IxdeTec.Ship.API.Grpc;

public class CarrierBaseImpl : Carrier.CarrierBase
{
    private readonly IMediator _mediator;

    public CarrierBaseImpl(IMediator mediator)
    {
        _mediator = mediator;
    }

    public override async Task<GetCurrentCarrierReply> GetCurrentCarrier(GetCurrentCarrierRequest request, ServerCallContext context)
    {
        // Malformed addresses are rejected before the query runs.
        if (!request.DestinationIp.IsValidIp4Address())
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Wrong ip4 address"));
        }

        // The query returns a tuple; when errorResult is not null, dto is not read.
        var (dto, errorResult) = await _mediator.Send(new GetCurrentCarrierQuery
        {
            DestinationIp = request.DestinationIp,
        });

        if (errorResult is not null)
        {
            // When the error's status code has no gRPC mapping, ToGrpcStatusCode yields null and
            // Internal is used instead.
            throw new RpcException(new Status(errorResult.StatusCode.ToGrpcStatusCode() ?? StatusCode.Internal, errorResult.Message));
        }

        // dto.Id is cast to ulong to fit the reply's field type.
        return new GetCurrentCarrierReply
        {
            CarrierId = (ulong)dto.Id,
            CarrierPriority = dto.CarrierPriority,
        };
    }
}
