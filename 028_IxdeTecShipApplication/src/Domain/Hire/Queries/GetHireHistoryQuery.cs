/*
 * Lists every user's hires and pre-hires at approve status 2, with each person's name and email,
 * ordered by newest end date first.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Dtos.Hire;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Queries;

public class GetHireHistoryQuery : IRequest<IEnumerable<HireDto>>
{}

public class GetHireHistoryHandler : BaseHandler, IRequestHandler<GetHireHistoryQuery, IEnumerable<HireDto>>
{
    public GetHireHistoryHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
    {}

    public Task<IEnumerable<HireDto>> Handle(GetHireHistoryQuery query, CancellationToken cancellationToken)
    {
        // Status is 1 for rows from DV_HIRE and 2 for rows from DV_PREHIRE, the only way to tell
        // which table an Id came from. The LEFT JOIN keeps a record whose user row is absent, with
        // null Name, Email and UserId. UNION drops exact duplicate rows, and it cannot merge rows
        // across the two halves because their Status differs.
        var sql = @"SELECT *
                        FROM (
                            SELECT du.USR_NAME Name,
                                   du.USR_EMAIL Email,
                                   dh.HIR_HIREID Id,
                                   du.USR_USERID UserId,
                                   dh.HIR_FROM FromDate,
                                   dh.HIR_TO ToDate,
                                   1 Status
                            FROM DV_HIRE dh
                            LEFT JOIN DV_USER du ON du.USR_USERID = dh.USR_USERID
                        UNION
                            SELECT du2.USR_NAME Name,
                                   du2.USR_EMAIL Email,
                                   dp.PHI_PREHIREID Id,
                                   du2.USR_USERID UserId,
                                   dp.PHI_FROM FromDate,
                                   dp.PHI_TO ToDate,
                                   2 Status
                            FROM DV_PREHIRE dp
                            LEFT JOIN DV_USER du2 ON du2.USR_USERID = dp.USR_USERID
                            WHERE dp.PHI_APPROVESTATUS = 2
                        ) ORDER BY ToDate DESC, FromDate DESC";

        return _dbConnection.QueryAsync<HireDto>(sql);
    }
}
