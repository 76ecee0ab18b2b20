/*
 * Returns all active user groups, with id and name, sorted by name.
 */
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Account.Queries
{
    public class GetUserGroupsQuery : IRequest<IEnumerable<UserGroupDto>>
    {
    }

    public class GetUserGroupsHandler : BaseHandler, IRequestHandler<GetUserGroupsQuery, IEnumerable<UserGroupDto>>
    {
        public GetUserGroupsHandler(DbConnection dbConnection)
            : base(dbConnection)
        {
        }

        public Task<IEnumerable<UserGroupDto>> Handle(GetUserGroupsQuery query, CancellationToken cancellationToken)
        {
            // A null or zero USG_ROWSTATUS counts as an active group.
            var sql = @"SELECT du.USG_USERGROUPID Id,
	                           du.USG_NAME Name
                        FROM DV_USERGROUP du
                        WHERE NVL(du.USG_ROWSTATUS, 0) = 0
                        ORDER BY du.USG_NAME ASC";

            // Handle is not async and returns Dapper's task directly, so a failed query reaches
            // the caller through that task.
            return _dbConnection.QueryAsync<UserGroupDto>(sql);
        }
    }
}
