/*
 * Lists the carriers a user may send through, found by the user's email. It returns each carrier's
 * description and its low, normal and high priority size columns, for permission rows that belong
 * to any active group the user is a member of.
 */
using Dapper;
using System.Data.Common;
using MediatR;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Queries;

public record GetPermissionCarriersQuery(string Email) : IRequest<IEnumerable<IxdeTec.Ship.Worker.Service.Entities.Mail.PermissionCarrierEntity>>;

public class GetPermissionCarriersQueryHandler(DbConnection dbConnection)
    : IRequestHandler<GetPermissionCarriersQuery, IEnumerable<IxdeTec.Ship.Worker.Service.Entities.Mail.PermissionCarrierEntity>> 
{
    public async Task<IEnumerable<IxdeTec.Ship.Worker.Service.Entities.Mail.PermissionCarrierEntity>> Handle(GetPermissionCarriersQuery request, CancellationToken cancellationToken)
    {
        // The email is compared with LOWER on both sides, so case does not matter. A null
        // CVC_ROWSTATUS or USG_ROWSTATUS counts as 0, which keeps the row. A carrier granted to
        // several of the user's groups appears once per grant.
        var sql = @"SELECT 
	dc.CVC_DESCRIPTION Name,
	dp.PEC_LOWPRISIZE LowPrice, 
	dp.PEC_NORMALPRISIZE NormalPrice, 
	dp.PEC_HIGHPRISIZE HighPrice
FROM DV_PERMISSIONCARRIER dp 
JOIN DV_CARRIERVESSELCONF dc ON dp.CVC_CARRIERVESSELID = dc.CVC_CARRIERVESSELID 
WHERE NVL(dc.CVC_ROWSTATUS, 0) = 0 
  AND dp.USG_USERGROUPID IN 
  	(SELECT ugm.USG_USERGROUPID 
  	 FROM DV_USERGROUPMEMBER ugm
  	 JOIN DV_USER usr ON ugm.USR_USERID = usr.USR_USERID
  	 JOIN DV_USERGROUP ug ON ugm.USG_USERGROUPID = ug.USG_USERGROUPID
  	 WHERE NVL(ug.USG_ROWSTATUS, 0) = 0 AND LOWER(usr.USR_EMAIL) = LOWER(:Email))";

        // The request record is itself the parameter object; Dapper binds its Email property to
        // :Email.
        return await dbConnection.QueryAsync<Entities.Mail.PermissionCarrierEntity>(sql, request);
    }
}
