/*
 * Returns the ids of all groups an account is a member of, read directly from the membership table
 * by account id.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Account.Queries
{
    public record GetGroupsForAccount(long AccountId) : IRequest<IEnumerable<long>>;

    public class GetGroupsForAccountHandler : BaseHandler, IRequestHandler<GetGroupsForAccount, IEnumerable<long>>
    {
        public GetGroupsForAccountHandler(DbConnection dbConnection)
            : base(dbConnection)
        {
        }

        public async Task<IEnumerable<long>> Handle(GetGroupsForAccount request, CancellationToken cancellationToken)
        {
            var sql = @"
            SELECT du.USG_USERGROUPID 
            FROM DV_USERGROUPMEMBER du 
            WHERE du.USR_USERID = :AccountId";

            // The request record itself is the parameter object, so :AccountId binds from its
            // AccountId property. Group row status is not checked here.
            return await _dbConnection.QueryAsync<long>(sql, request);
        }
    }
}
