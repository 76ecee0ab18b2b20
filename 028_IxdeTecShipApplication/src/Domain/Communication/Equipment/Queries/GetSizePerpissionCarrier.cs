/*
 * Lists the size permissions defined for one carrier configuration. For each permission row it
 * returns the user group's name, the configuration's description, the send and receive size
 * limits, and how many group members have a user row status below RowStatus.Deleted. Groups,
 * equipment and configurations whose status is at or above that value are left out.
 */
using IxdeTec.Ship.Application.Dtos.Communication.Equipment;
using IxdeTec.Ship.Application.Dtos.Shared;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Communication.Equipment.Queries;

/// <summary>
/// CarrierId holds a configuration id: the handler binds it to CVC_CARRIERVESSELID, not to a
/// carrier table key.
/// </summary>
public class GetSizePermissionCarrier : IRequest<IEnumerable<SizePermissionDto>>
{ 
    public long CarrierId { get; set; } 
}

public class GetSizePermissionCarrierHandler : BaseHandler, IRequestHandler<GetSizePermissionCarrier, IEnumerable<SizePermissionDto>>
{
    public GetSizePermissionCarrierHandler(DbConnection dbConnection) : base(dbConnection)
    { }

    public Task<IEnumerable<SizePermissionDto>> Handle(GetSizePermissionCarrier query, CancellationToken cancellationToken)
    {
        // NVL counts null row statuses as 0 only for equipment and configuration rows. A null
        // USG_ROWSTATUS or USR_ROWSTATUS makes the comparison unknown, so that group is dropped
        // and that user is not counted. The Accounts subquery is correlated with each row's user
        // group.
        var sql = @" SELECT 
                            pec.pec_permissionid PermissionId, 
                            usg.usg_name AccountGroupName,
                            cvc.cvc_description Method,
                            pec.pec_normalprisize Send,
                            pec.pec_normalprisizetoship Receive,
                            (SELECT count(*)
                             FROM DV_USERGROUPMEMBER du 
                             JOIN DV_USER usr ON usr.USR_USERID = du.USR_USERID
                             WHERE du.USG_USERGROUPID = usg.USG_USERGROUPID AND usr.USR_ROWSTATUS < :RowStatus) Accounts
                        FROM dv_permissioncarrier pec
                            JOIN DV_USERGROUP usg ON usg.USG_USERGROUPID = pec.USG_USERGROUPID
                            JOIN dv_carriervesselconf cvc ON cvc.cvc_carriervesselid = pec.cvc_carriervesselid 
                            JOIN dv_vesselequipment veq ON veq.veq_vesselequipmentid = cvc.veq_vesselequipmentid
                        WHERE usg.USG_ROWSTATUS < :RowStatus
                            AND nvl(veq.veq_rowstatus, 0) < :RowStatus
                            AND nvl(cvc.CVC_ROWSTATUS, 0) < :RowStatus
                            AND pec.CVC_CARRIERVESSELID = :CarrierVesselId";

        // One RowStatus value serves as the cut-off for all five status checks, so changing it
        // here moves all of them together.
        var param = new 
        { 
            RowStatus = RowStatus.Deleted,
            CarrierVesselId = query.CarrierId
        };

        return _dbConnection.QueryAsync<SizePermissionDto>(sql, param);
    }
}
