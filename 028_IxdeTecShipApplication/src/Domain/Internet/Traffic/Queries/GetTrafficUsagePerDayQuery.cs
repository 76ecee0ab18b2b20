/*
 * A MediatR request for per-day traffic usage records, with an optional number of days.
 */
using IxdeTec.Ship.Application.Dtos.Internet.Traffic;
using MediatR;
using System.Collections.Generic;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries;

public class GetTrafficUsagePerDayQuery : IRequest<IEnumerable<TrafficUsageDto>> {

    public int? Days { get; set; }
}
