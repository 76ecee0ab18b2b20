/*
 * Returns one row per active user who is neither a vessel user nor an admin user, showing that
 * user's earliest upcoming engagement. The engagement is either the earliest hire that has not
 * ended or the earliest status-0 pre-hire ending after today, whichever starts first. Users with
 * neither still get a row with empty Id and dates. All the selection happens in a single Oracle
 * query, and the handler only passes its rows to Dapper for NextHireDto mapping.
 */
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using System.Data.Common;
using MediatR;
using IxdeTec.Ship.Application.Dtos.Hire;

namespace IxdeTec.Ship.Application.Domain.Hire.Crew.Queries;

public class GetNextHireHandler : BaseHandler, IRequestHandler<GetNextHireQuery, IEnumerable<NextHireDto>>
{
    public GetNextHireHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public Task<IEnumerable<NextHireDto>> Handle(GetNextHireQuery query, CancellationToken cancellationToken)
    {
        // The inner level keeps users whose row status and both flags are null or 0, left-joined
        // to the hire that ends today or later with no such hire starting earlier. The middle
        // level does the same for the status-0 pre-hire ending after today. HireType then picks
        // the source: -1 when neither exists, 0 when the hire starts first (ties included) or
        // there is no pre-hire, and 1 otherwise. For example, a hire starting in 5 days and a
        // pre-hire starting in 3 days gives 1. The outer DECODEs take Id and dates from that
        // source and yield nulls for -1.
        string sql =  @"SELECT DECODE(HireType, 0, HIR_HIREID, 1, PHI_PREHIREID) Id,
                               USR_USERID UserId,
                               USR_NAME Name,
                               DECODE(HireType, 0, HIR_FROM, 1, PHI_FROM) FromDate,
                               DECODE(HireType, 0, HIR_TO, 1, PHI_TO) ToDate,
                               HireType
                        FROM (
                            SELECT HIR_HIREID,
                                   PHI_PREHIREID,
                                   uh.USR_USERID,
                                   USR_NAME,
                                   HIR_FROM,
                                   HIR_TO,
                                   PHI_FROM,
                                   PHI_TO,
                                   CASE
                                       WHEN HIR_FROM IS NULL AND PHI_FROM IS NULL THEN -1
                                       WHEN HIR_FROM <= PHI_FROM OR PHI_FROM IS NULL THEN 0
                                       WHEN PHI_FROM < HIR_FROM OR HIR_FROM IS NULL THEN 1
                                       ELSE -1
                                   END HireType
                            FROM (
                                SELECT dh.HIR_HIREID,
                                       du.USR_USERID,
                                       du.USR_NAME,
                                       dh.HIR_FROM,
                                       dh.HIR_TO,
                                       DECODE(dh.HIR_HIREID, NULL, -1, 0) HireType
                                FROM (
                                    SELECT du.USR_USERID,
                                           du.USR_NAME
                                    FROM DV_USER du
                                    WHERE NVL(du.USR_ROWSTATUS, 0) = 0
                                          AND NVL(du.USR_VESSELUSER, 0) = 0
                                          AND NVL(du.USR_ADMINUSER, 0) = 0
                                ) du
                                LEFT OUTER JOIN DV_HIRE dh ON dh.USR_USERID = du.USR_USERID
                                                           AND dh.HIR_TO >= TRUNC(get_utc_date())
                                                           AND 0 = (SELECT count(*)
                                                                    FROM DV_HIRE dh2
                                                                    WHERE dh2.USR_USERID = du.USR_USERID
                                                                          AND dh2.HIR_FROM < dh.HIR_FROM
                                                                          AND dh2.HIR_TO >= TRUNC(get_utc_date()))
                            ) uh
                            LEFT OUTER JOIN DV_PREHIRE dp ON dp.USR_USERID = uh.USR_USERID
                                                          AND dp.PHI_APPROVESTATUS = 0
                                                          AND dp.PHI_TO > TRUNC(get_utc_date())
                                                          AND 0 = (SELECT count(*)
                                                                   FROM DV_PREHIRE dp2
                                                                   WHERE dp2.USR_USERID = uh.USR_USERID
                                                                         AND dp2.PHI_APPROVESTATUS = 0
                                                                         AND dp2.PHI_FROM < dp.PHI_FROM
                                                                         AND dp2.PHI_TO > get_utc_date()))
                        ORDER BY HIR_FROM, USR_NAME";

        // Rows sort by the hire start, not by the chosen source's date, and then by name. Oracle
        // puts null starts last in ascending order, so users without a hire come after the others.
        return _dbConnection.QueryAsync<NextHireDto>(sql);
    }
}
