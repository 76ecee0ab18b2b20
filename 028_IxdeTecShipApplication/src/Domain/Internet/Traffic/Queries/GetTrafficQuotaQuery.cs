using IxdeTec.Ship.Application.Dtos.Internet.Traffic;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries;

/// <summary>
/// UserId is the only field the forecast handler sets.
/// </summary>
public class GetTrafficQuotaQuery : IRequest<(TrafficQuotaDto, ErrorResult)> {

    public long UserId { get; set; }
    
    public long? MethodId { get; set; }
    
    public string IpAddress { get; set; }
}
