/*
 * Returns the ship's identity and installation details together with the data directory, gathered
 * from two MediatR queries and merged into one reply.
 */
using IxdeTec.Ship.Application.Domain.Ship.Queries;
using IxdeTec.Client.Ship;
using IxdeTec.Ship.Application.Dtos.Ship;
using IxdeTec.Ship.Common.Domain.Queries;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using MediatR;

namespace IxdeTec.Ship.API.Grpc;

public class ShipBaseImpl : IxdeTec.Client.Ship.Ship.ShipBase
{
    private readonly IMediator _mediator;

    public ShipBaseImpl(IMediator mediator)
    {
        _mediator = mediator;
    }

    public override async Task<GetShipInfoReply> GetShipInfo(Empty request, ServerCallContext context)
    {
        var shipDto = await _mediator.Send(new GetShipInfoQuery());

        var dataDir = await _mediator.Send(new GetDataDirQuery());

        // Both queries run before this check; when no ship is found the call fails with NotFound
        // and the data directory result goes unused.
        if (shipDto == null)
        {
            throw new RpcException(new Status(StatusCode.NotFound, "Ship not found"));
        }

        return ToGetShipInfoReply(shipDto, dataDir);
    }

    /// <summary>
    /// Copies the DTO fields into the reply; InstallationDate is converted with ToTimestamp because
    /// the reply uses the protobuf Timestamp type.
    /// </summary>
    private static GetShipInfoReply ToGetShipInfoReply(ShipDto shipDto, string dataDir)
    {
        return new GetShipInfoReply
        {
            Id = shipDto.Id,
            Name = shipDto.Name,
            InstallationDate = shipDto.InstallationDate.ToTimestamp(),
            Version = shipDto.Version,
            Serial = shipDto.Serial,
            Architecture = shipDto.Architecture,
            WindowsEdition = shipDto.WindowsEdition,
            DataDir = dataDir,
            ImoNumber = shipDto.ImoNumber,
        };
    }
}
