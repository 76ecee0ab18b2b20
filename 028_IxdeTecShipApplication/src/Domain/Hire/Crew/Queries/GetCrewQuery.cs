/*
 * Lists active users who are not vessel users and are not on an ongoing hire or pending pre-hire,
 * with the dates of their next upcoming hire and pending pre-hire, if any. The handler runs one
 * fixed Oracle query through Dapper with no parameters, so the request carries no data, and each
 * row maps to a CrewDto by column alias.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Dtos.Hire.Crew;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Crew.Queries;

public class GetCrewQuery : IRequest<IEnumerable<CrewDto>>
{}

public class GetCrewHandler : BaseHandler, IRequestHandler<GetCrewQuery, IEnumerable<CrewDto>>
{
    public GetCrewHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
    {}

    public Task<IEnumerable<CrewDto>> Handle(GetCrewQuery query, CancellationToken cancellationToken)
    {
        // Each LEFT JOIN keeps only the user's earliest record that has not yet ended: its end is
        // on or after today, and no other such record starts earlier. The WHERE then drops the
        // user if that record has already started. Example: today is day 10 and the hires are days
        // 5–12 and 20–25. The earliest unended hire is 5–12, it has started, so the user is
        // excluded. A user with nothing upcoming stays, with null dates. Two unended records with
        // the same earliest start both survive, giving one row each.
        var sql = @"SELECT du.USR_USERID Id,
                               du.USR_NAME Name,
                               dh.HIR_FROM FromDate,
                               dh.HIR_TO ToDate,
                               dp.PHI_FROM PreFromDate,
                               dp.PHI_TO PreToDate
                        FROM DV_USER du
                        LEFT JOIN DV_HIRE dh ON dh.USR_USERID = du.USR_USERID
                                             AND dh.HIR_TO >= TRUNC(get_utc_date())
                                             AND 0 = (SELECT count(*)
                                                      FROM DV_HIRE dh2
                                                      WHERE dh2.USR_USERID = du.USR_USERID
                                                            AND dh2.HIR_FROM < dh.HIR_FROM
                                                            AND dh2.HIR_TO >= TRUNC(get_utc_date()))
                        LEFT JOIN DV_PREHIRE dp ON dp.USR_USERID = du.USR_USERID
                                                AND dp.PHI_APPROVESTATUS = 0
                                                AND dp.PHI_TO >= TRUNC(get_utc_date())
                                                AND 0 = (SELECT count(*)
                                                         FROM DV_PREHIRE dp2
                                                         WHERE dp2.USR_USERID = du.USR_USERID
                                                               AND dp2.PHI_APPROVESTATUS = 0
                                                               AND dp2.PHI_FROM < dp.PHI_FROM
                                                               AND dp2.PHI_TO >= TRUNC(get_utc_date()))
                        WHERE du.USR_ROWSTATUS = 0
                              AND (du.USR_VESSELUSER = 0
                                   OR du.USR_VESSELUSER IS NULL)
                              AND (dh.HIR_FROM > TRUNC(get_utc_date())
                                   OR dh.HIR_FROM IS NULL)
                              AND (dp.PHI_FROM > TRUNC(get_utc_date())
                                   OR dp.PHI_FROM IS NULL)";

        return _dbConnection.QueryAsync<CrewDto>(sql);
    }
}
