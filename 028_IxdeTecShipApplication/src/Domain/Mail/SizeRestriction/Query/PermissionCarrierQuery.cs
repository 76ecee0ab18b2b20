/*
 * Lists carrier size limits per user and carrier. The handler first asks the mediator for the ship
 * info. It then runs one SQL query that joins permission carriers through user groups and
 * memberships to users, and returns the distinct rows. The result depends on the current UTC time
 * and on the ship id.
 */
using IxdeTec.Ship.Application.Domain.Ship.Queries;
using IxdeTec.Ship.Application.Dtos.Mail.SizeRestriction;
using IxdeTec.Ship.Application.Dtos.Ship;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.SizeRestriction.Query
{
    public record PermissionCarrierQuery : IRequest<IEnumerable<PermissionCarrierDto>>;
  
     public class PermissionCarrierQueryHandler : IRequestHandler<PermissionCarrierQuery, IEnumerable<PermissionCarrierDto>>
        {
        private readonly IMediator _mediator;
        private readonly DbConnection _dbConnection;

        public PermissionCarrierQueryHandler(IMediator mediator, DbConnection dbConnection)
            {
            _mediator = mediator;
            _dbConnection = dbConnection;
            }

        public async Task<IEnumerable<PermissionCarrierDto>> Handle(PermissionCarrierQuery request, CancellationToken cancellationToken)
            {
                // The ship is resolved through GetShipInfoQuery, and its Id is bound to :ShipId
                // below.
                ShipDto ship = await _mediator.Send(new GetShipInfoQuery(), cancellationToken);

                // A row qualifies when the current time lies within a hire period, or when the
                // user is a vessel user of this ship. The + 1 on hir_to extends the end by one day
                // in Oracle date arithmetic, so a hir_to at midnight still covers that whole day.
                // Because DV_HIRE is left joined, users without a hire row can only match through
                // the second condition.
                var sql = @"
                select 
                    us.USR_USERID AccountId,
                    us.USR_VESSELUSER ShipUser,
                    dp.CVC_CARRIERVESSELID CarrierId,
                    dp.PEC_LOWPRISIZE LowSize,
                    dp.PEC_NORMALPRISIZE NormalSize,
                    dp.PEC_HIGHPRISIZE HighSize,
                    dp.PEC_LOWPRISIZETOSHIP LowSizeToShip,
                    dp.PEC_NORMALPRISIZETOSHIP NormalSizeToShip,
                    dp.PEC_HIGHPRISIZETOSHIP HighSizeToShip
                from DV_PERMISSIONCARRIER dp
                join DV_USERGROUP du on dp.USG_USERGROUPID = du.USG_USERGROUPID 
                join DV_USERGROUPMEMBER gm on gm.USG_USERGROUPID = du.USG_USERGROUPID 
                left join DV_HIRE dh on gm.USR_USERID = dh.USR_USERID 
                join DV_USER us on gm.USR_USERID = us.USR_USERID 
                where :UtcNow BETWEEN hir_from AND hir_to + 1
                OR (us.USR_VESSELUSER = 1 AND us.VES_VESSELID = :ShipId)
                ";

                // Distinct uses the default equality comparer of PermissionCarrierDto. Rows
                // repeated by several matching hire periods therefore collapse only if that type
                // compares by value.
                return (await _dbConnection.QueryAsync<PermissionCarrierDto>(sql, new { ShipId = ship.Id, UtcNow = DateTime.UtcNow })).Distinct();
            }
        }
    }
