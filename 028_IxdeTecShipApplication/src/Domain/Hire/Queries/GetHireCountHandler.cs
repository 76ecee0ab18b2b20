/*
 * Counts the hires and pending pre-hires whose date range includes today, across all users, and
 * returns both numbers in one HireCountDto.
 */
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Dtos.Hire;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Queries;

public class GetHireCountHandler : BaseHandler, IRequestHandler<GetHireCountQuery, HireCountDto>
{
    public GetHireCountHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
    {}

    public Task<HireCountDto> Handle(GetHireCountQuery query, CancellationToken cancellationToken)
    {
        // With no GROUP BY, the aggregate yields exactly one row, with zeros when nothing matches.
        // Joining both tables to each user multiplies rows: a user with one hire and two pre-hires
        // gives two rows. DISTINCT on the ids keeps that hire counted once.
        var sql = @"SELECT COUNT(DISTINCT dh.HIR_HIREID) HireCount,
                               COUNT(DISTINCT dp.PHI_PREHIREID) PreHireCount
                        FROM DV_USER du
                        LEFT JOIN DV_HIRE dh ON du.USR_USERID = dh.USR_USERID
                                             AND TRUNC(get_utc_date()) BETWEEN dh.HIR_FROM AND dh.HIR_TO
                        LEFT JOIN DV_PREHIRE dp ON du.USR_USERID = dp.USR_USERID
                                                AND dp.PHI_APPROVESTATUS = 0
                                                AND TRUNC(get_utc_date()) BETWEEN dp.PHI_FROM AND dp.PHI_TO";

        return _dbConnection.QueryFirstOrDefaultAsync<HireCountDto>(sql);
    }
}
