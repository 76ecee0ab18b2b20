/*
 * Lists pre-hires at approve status 0 that have not yet ended, for all users, ordered by user
 * name.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Dtos.Hire;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Queries;

public class GetPendingHireQuery : IRequest<IEnumerable<HireDto>>
{}

public class GetPendingHireHandler : BaseHandler, IRequestHandler<GetPendingHireQuery, IEnumerable<HireDto>>
{
    public GetPendingHireHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
    {}

    public Task<IEnumerable<HireDto>> Handle(GetPendingHireQuery query, CancellationToken cancellationToken)
    {
        // Every row gets Status 0, matching the filter. An end on or after today keeps a pre-hire
        // ending today and drops one that ended yesterday. A pre-hire whose user row is missing
        // still appears, with null Name, Email and UserId, and sorts last under Oracle's default
        // ascending order.
        var sql = @"SELECT du.USR_NAME Name,
                               du.USR_USERID UserId,
                               du.USR_EMAIL Email,
                               dp.PHI_PREHIREID Id,
                               dp.PHI_FROM FromDate,
                               dp.PHI_TO ToDate,
                               0 Status
                        FROM DV_PREHIRE dp
                        LEFT JOIN DV_USER du ON dp.USR_USERID = du.USR_USERID
                        WHERE dp.PHI_APPROVESTATUS = 0
                              AND dp.PHI_TO >= TRUNC(get_utc_date())
                        ORDER BY Name ASC";

        return _dbConnection.QueryAsync<HireDto>(sql);
    }
}
