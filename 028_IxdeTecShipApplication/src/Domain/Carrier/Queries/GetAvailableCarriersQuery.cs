using IxdeTec.Ship.Application.Dtos.Carrier;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Carrier.Queries;

public class GetAvailableCarriersQuery : IRequest<IEnumerable<BaseCarrierDto>>
{
}
