/*
 * Returns, for each user, the ids of the active groups that user belongs to, either for the given
 * users or for all users when none are given. Ids are queried in chunks, and each row maps to a
 * DTO holding one group id. Those rows are merged per user before being added to the output.
 */
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Account.Queries
{
    public record GetGroupsForAccounts(IEnumerable<long> UserIds) : IRequest<IEnumerable<UserGroupsForAccountDto>>;

    public class GetGroupsForAccountsHandler : BaseHandler, IRequestHandler<GetGroupsForAccounts, IEnumerable<UserGroupsForAccountDto>>
    {
        public GetGroupsForAccountsHandler(DbConnection dbConnection)
            : base(dbConnection)
        {
        }

        public async Task<IEnumerable<UserGroupsForAccountDto>> Handle(GetGroupsForAccounts request, CancellationToken cancellationToken)
        {
            // With no ids the WHERE clause is left off, so the single empty chunk below runs one
            // unfiltered query and :UserIds is never bound.
            var sql = @"SELECT du.USR_USERID UserId, du.USG_USERGROUPID GroupId
FROM DV_USERGROUPMEMBER du
  INNER JOIN DV_USERGROUP dg ON du.USG_USERGROUPID = dg.USG_USERGROUPID AND NVL(dg.USG_ROWSTATUS,0) = 0 
" + (request.UserIds.Any() ? "WHERE du.USR_USERID IN :UserIds" : "");

            var output = new List<UserGroupsForAccountDto>();

            // Oracle allows at most 1000 items in an IN list, so 2500 ids run as three queries of
            // 1000, 1000 and 500.
            var chunks = request.UserIds.Any()
                ? request.UserIds.Chunk(1000)
                : [Array.Empty<long>()];
                
            foreach (var chunk in chunks) {
                var users = (await _dbConnection.QueryAsync<UserGroupsForAccountDto, long, UserGroupsForAccountDto>(sql, 
                    (user, groupId) => { 
                        user.GroupIds.Add(groupId);
                        return user;
                    },
                    new { UserIds = chunk },
                    splitOn: "GroupId")).GroupBy(p => p.UserId)
                        .Select(g =>
                                {
                                    var groupedUser = g.First();
                                    // Single holds because the mapper adds exactly one group id to
                                    // each row's object.
                                    groupedUser.GroupIds = g.Select(p => p.GroupIds.Single()).ToList();

                                    return groupedUser;
                                });

                output.AddRange(users);
            }

            return output;
        }
    }
}
