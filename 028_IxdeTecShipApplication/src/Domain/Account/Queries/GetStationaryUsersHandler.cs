/*
 * Returns the active stationary users of the current vessel, with id, username and email, sorted
 * by name without regard to case.
 */
using IxdeTec.Ship.Application.Dtos.Login;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Account.Queries
{
    public class GetStationaryUsersQuery : IRequest<IEnumerable<UserDto>>
    {
    }

    public class GetStationaryUsersHandler : BaseHandler, IRequestHandler<GetStationaryUsersQuery, IEnumerable<UserDto>>
    {
        public GetStationaryUsersHandler(DbConnection dbConnection)
            : base(dbConnection)
        {
        }

        public async Task<IEnumerable<UserDto>> Handle(GetStationaryUsersQuery query, CancellationToken cancellationToken)
        {
            // USR_VESSELUSER = 1 marks a stationary user, and the ORDER BY can use the Username
            // alias from the select list.
            var sql = @"SELECT du.USR_USERID Id,
	                           du.USR_NAME Username,
	                           du.USR_EMAIL Email
                        FROM DV_USER du
                        WHERE NVL(du.USR_ROWSTATUS, 0) = 0
                        AND du.USR_VESSELUSER = 1
                        AND VES_VESSELID = :shipId
                        ORDER BY UPPER(Username) ASC";

            // The vessel id comes from the base handler's GetVesselId and is awaited while the
            // parameter object is built, before the query runs.
            return await _dbConnection.QueryAsync<UserDto>(sql, new { shipId = await GetVesselId() });
        }
    }
}
