using MediatR;

namespace IxdeTec.Ship.Application.Domain.Carrier.Queries;

/// <summary>The ship's default carrier configuration id (DV_VESSEL.VES_DEFAULTCARRIERVESSELID).</summary>
public class GetDefaultCarrierIdQuery : IRequest<(long?, ErrorResult)>
{
}
