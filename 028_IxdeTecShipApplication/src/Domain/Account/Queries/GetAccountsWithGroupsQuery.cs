/*
 * Lists active accounts whose hire period covers the current UTC day, with their rank and group
 * membership. Each SQL row becomes its own AccountWithGroupsDto holding at most one group id. The
 * rows are not merged, so an account in three groups appears as three objects.
 */
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Account.Queries;

public class GetAccountsWithGroupsQuery : IRequest<IEnumerable<AccountWithGroupsDto>>
{
}

public class GetAccountsWithGroupsQueryHandler : BaseHandler, IRequestHandler<GetAccountsWithGroupsQuery, IEnumerable<AccountWithGroupsDto>>
{
    public GetAccountsWithGroupsQueryHandler(DbConnection dbConnection)
        : base(dbConnection)
    {
    }

    public async Task<IEnumerable<AccountWithGroupsDto>> Handle(GetAccountsWithGroupsQuery query, CancellationToken cancellationToken)
    {
        // The inner hire join removes accounts without a current hire, and it repeats an account
        // once for each covering hire row. The left membership join keeps accounts that belong to
        // no group.
        var sql = @"SELECT usr.USR_USERID Id,
                           usr.USR_NAME Name,
                           usr.USR_EMAIL Email,
                           dr.RAN_RANK Rank,
                           usgm.USG_USERGROUPID GroupId
                    FROM DV_USER usr
                    JOIN DV_HIRE dh ON dh.USR_USERID = usr.USR_USERID
                        AND to_date(TO_CHAR(:UtcNow, 'DDMMYYYY'), 'DDMMYYYY') >= hir_from
                        AND to_date(TO_CHAR(:UtcNow, 'DDMMYYYY'), 'DDMMYYYY') <= hir_to
                    LEFT JOIN DV_RANK dr ON dr.RAN_RANKID = usr.RAN_RANKID
                        AND NVL(dr.RAN_ROWSTATUS, 0) = 0
                    LEFT JOIN DV_USERGROUPMEMBER usgm ON usr.USR_USERID = usgm.USR_USERID 
                    WHERE NVL(usr.USR_ROWSTATUS, 0) = 0";

        return await _dbConnection.QueryAsync<AccountWithGroupsDto, long?, AccountWithGroupsDto>(
            sql,
            (account, groupId) =>
            {
                // An account with no membership gets a null GroupId and is returned with an empty
                // GroupIds list.
                if (groupId.HasValue)
                {
                    account.GroupIds.Add(groupId.Value);
                }

                return account;
            },
            new { UtcNow = DateTime.UtcNow },
            splitOn: "GroupId"
        );
    }
}
