using IxdeTec.Ship.Application.Dtos.Carrier;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Carrier.Queries;

public class ListCarriersQuery : IRequest<IEnumerable<CarrierDto>>
{
    public CarrierFilter CarrierFilter { get; set; }
}

/// <summary>The query-string filter of the carrier list.</summary>
public class CarrierFilter
{
}
