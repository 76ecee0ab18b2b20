/*
 * MediatR request naming a gateway by IP, with an optional carrier vessel id, whose handling
 * yields an ErrorResult.
 */
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Common.Sqlite;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Gateway.Commands;

public class ClearNetworkControlGatewayOverride : IRequest<ErrorResult>
{
    public double? CarrierVesselId { get; set; }

    public required string GatewayIp { get; set; }
}
