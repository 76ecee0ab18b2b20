/*
 * Returns the id, name and email of each user whose row status is null or 0, mapped onto UserDto
 * by column alias.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Dtos.Login;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Account.Queries;

public class GetUsersHandler : BaseHandler,  IRequestHandler<GetUsersQuery, IEnumerable<UserDto>>
{
    public GetUsersHandler(DbConnection dbConnection) : base(dbConnection) { }

    public Task<IEnumerable<UserDto>> Handle(GetUsersQuery query, CancellationToken cancellationToken)
    {
        const string sql =
            """
            SELECT du.USR_USERID Id,
            	       du.USR_NAME Username,
            	       du.USR_EMAIL Email
                FROM DV_USER du
                WHERE NVL(du.USR_ROWSTATUS, 0) = 0
            """;

        // The Dapper task is returned without awaiting, so database errors surface to whoever
        // awaits it.
        return _dbConnection.QueryAsync<UserDto>(sql);
    }
}
