using IxdeTec.Ship.Application.Dtos.Carrier;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Carrier.Queries;

/// <summary>One carrier configuration by its id.</summary>
public class GetCarrierQuery : IRequest<CarrierDto>
{
    public long Id { get; set; }
}
