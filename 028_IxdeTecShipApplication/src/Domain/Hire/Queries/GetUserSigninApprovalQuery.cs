/*
 * Reads a user's sign-in approval value as the smallest flag among the user groups they belong to.
 */
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Queries;

public class GetUserSigninApprovalQuery : IRequest<int>
{
    public long UserId { get; set; }
}

public class GetUserSigninApprovalHandler : HireHandler, IRequestHandler<GetUserSigninApprovalQuery, int>
{
    public GetUserSigninApprovalHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
    {}

    public Task<int> Handle(GetUserSigninApprovalQuery query, CancellationToken cancellationToken)
    {
        var UserId = query.UserId;

        // Null flags count as 0, and a user in no group gets 0 from the outer NVL. Otherwise the
        // result is the lowest flag, so groups flagged 1 and 0 give 0. The WHERE on the member row
        // makes the LEFT JOIN behave as an inner join.
        var sql = @"SELECT NVL(MIN(NVL(USG_SIGNINAPPROVAL, 0)), 0)
                        FROM DV_USERGROUP du
                        LEFT JOIN DV_USERGROUPMEMBER TEF ON TEF.USG_USERGROUPID = du.USG_USERGROUPID
                        WHERE TEF.USR_USERID = :userId";

        return _dbConnection.QueryFirstOrDefaultAsync<int>(sql, new
        {
            userId = UserId
        });
    }
}
