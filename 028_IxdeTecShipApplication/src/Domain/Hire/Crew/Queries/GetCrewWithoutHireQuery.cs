/*
 * Lists active users who are not vessel users and have no hire or pending pre-hire covering today,
 * joined with their future hires and pending pre-hires. The joins are not limited to one record. A
 * user with two future hires and one future pre-hire comes back as two rows, one per combination.
 * A user with none comes back once, with null dates.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Dtos.Hire.Crew;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Crew.Queries;

public class GetCrewWithoutHireQuery : IRequest<IEnumerable<CrewDto>>
{}

public class GetCrewWithoutHireHandler : BaseHandler, IRequestHandler<GetCrewWithoutHireQuery, IEnumerable<CrewDto>>
{
    public GetCrewWithoutHireHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
    {}

    public Task<IEnumerable<CrewDto>> Handle(GetCrewWithoutHireQuery query, CancellationToken cancellationToken)
    {
        // The NOT IN subquery gathers every user with a hire, or a pre-hire at approve status 0,
        // whose range includes today, with both ends included by BETWEEN. Those users are removed
        // whatever their future records. Joined records must start strictly after today, so one
        // starting today never supplies dates.
        const string sql = @"SELECT du.USR_USERID Id,
                               du.USR_NAME Name,
                               dh.HIR_FROM FromDate,
                               dh.HIR_TO ToDate,
                               dp.PHI_FROM PreFromDate,
                               dp.PHI_TO PreToDate
                        FROM DV_USER du
                        LEFT JOIN DV_HIRE dh ON dh.USR_USERID = du.USR_USERID
                                             AND dh.HIR_FROM > TRUNC(get_utc_date())
                        LEFT JOIN DV_PREHIRE dp ON dp.USR_USERID = du.USR_USERID
                                                AND dp.PHI_APPROVESTATUS = 0
                                                AND dp.PHI_FROM > TRUNC(get_utc_date())
                        WHERE du.USR_ROWSTATUS = 0
                              AND (du.USR_VESSELUSER = 0
                                   OR du.USR_VESSELUSER IS NULL)
                              AND du.USR_USERID NOT IN (
                                  SELECT USR_USERID
                                  FROM (
                                      SELECT du2.USR_USERID
                                      FROM DV_HIRE dh2
                                      LEFT JOIN DV_USER du2 ON dh2.USR_USERID = du2.USR_USERID
                                      WHERE TRUNC(get_utc_date) BETWEEN dh2.HIR_FROM AND dh2.HIR_TO
                                  UNION
                                      SELECT du2.USR_USERID
                                      FROM DV_PREHIRE dp2
                                      LEFT JOIN DV_USER du2 ON dp2.USR_USERID = du2.USR_USERID
                                      WHERE dp2.PHI_APPROVESTATUS = 0
                                            AND TRUNC(get_utc_date) BETWEEN dp2.PHI_FROM AND dp2.PHI_TO))";

        return _dbConnection.QueryAsync<CrewDto>(sql);
    }
}
