using IxdeTec.Ship.Application.Dtos.Carrier;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Carrier.Queries;

/// <summary>The carrier that serves a destination (for the ship's server when ForServer is set).</summary>
public class GetCurrentCarrierQuery : IRequest<(CarrierDto, ErrorResult)>
{
    public string DestinationIp { get; set; }
    public bool ForServer { get; set; }
}
