/*
 * Lists every hire active on the current UTC day with the hired user's name, email and group ids.
 * The handler runs one query joining DV_HIRE to DV_USER rows whose row status is null or 0. It
 * then sends a single GetGroupsForAccounts request through the mediator with all returned user
 * ids, and copies each user's group ids onto that user's hires.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Domain.Account.Queries;
using IxdeTec.Ship.Application.Dtos.Hire;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Queries;

public class GetActiveHireQuery : IRequest<IEnumerable<HireDetailedDto>>
{ }

public class GetActiveHireHandler : BaseHandler, IRequestHandler<GetActiveHireQuery, IEnumerable<HireDetailedDto>>
{
    private readonly IMediator _mediator;

    public GetActiveHireHandler(DbConnection dbConnection, IMediator mediator)
        : base(dbConnection)
    {
        _mediator = mediator;
    }

    public async Task<IEnumerable<HireDetailedDto>> Handle(GetActiveHireQuery query, CancellationToken cancellationToken)
    {
        // Status is the constant 1 for every row; rows come latest end date first, then latest
        // start date, then user name.
        const string sql = @"SELECT du.USR_NAME Name,
                            du.USR_USERID UserId,
                            du.USR_EMAIL Email,
                            dh.HIR_HIREID Id,
                            dh.HIR_FROM FromDate,
                            dh.HIR_TO ToDate,
                            1 Status
                    FROM DV_HIRE dh
                    INNER JOIN DV_USER du ON du.USR_USERID = dh.USR_USERID AND NVL(du.USR_ROWSTATUS,0) = 0
                    WHERE TRUNC(get_utc_date()) BETWEEN dh.HIR_FROM AND dh.HIR_TO
                    ORDER BY dh.HIR_TO DESC,
                                dh.HIR_FROM DESC,
                                du.USR_NAME ASC";

        var hires = await _dbConnection.QueryAsync<HireDetailedDto>(sql);
        var groups = await _mediator.Send(new GetGroupsForAccounts(hires.Select(s => s.UserId)), cancellationToken);
        // The projection is deferred: GroupIds are set only when the caller enumerates the result,
        // and each hire scans the whole groups list for its user.
        return hires.Select(h =>
        {
            // A user with no group entry gets an empty list rather than null.
            h.GroupIds = groups.FirstOrDefault(g => g.UserId == h.UserId)?.GroupIds ?? new List<long>();
            return h;
        });
    }
}
