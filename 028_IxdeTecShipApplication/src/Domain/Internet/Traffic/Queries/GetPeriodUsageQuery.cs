/*
 * Request for a user's usage between FromDate and ToDate, answered with a PeriodUsageDto together
 * with an ErrorResult.
 */
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Application.Dtos.Internet.Traffic;
using IxdeTec.Ship.Application.Dtos.Login;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries;
public class GetPeriodUsageQuery : IRequest<(PeriodUsageDto, ErrorResult)>
{
    public UserDto User {
        get;
        set;
    }

    public DateTime FromDate
    {
        get;
        set;
    }

    public DateTime ToDate
    {
        get;
        set;
    }
}
