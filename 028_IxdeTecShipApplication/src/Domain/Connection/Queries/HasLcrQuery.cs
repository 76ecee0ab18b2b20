/*
 * Reports whether any active carrier configuration that has a priority exists on active vessel
 * equipment for service codes 1, 2, 4 or 5.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

public class HasLcrQuery : IRequest<bool>
{
}

public class HasLcrQueryHandler : BaseHandler,
    IRequestHandler<HasLcrQuery, bool>
{
    public HasLcrQueryHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public Task<bool> Handle(HasLcrQuery query, CancellationToken cancellationToken)
    {
        // nvl maps a null row status to 0, so rows with a null or 0 status count on both tables.
        // The CASE turns any count into 1 or 0, and Dapper maps that to a bool.
        var sql = @"SELECT CASE WHEN Count(*) > 0
                            THEN 1
                            ELSE 0
                        END
                        from dv_carriervesselconf cvc
                        join dv_vesselequipment veq on veq.veq_vesselequipmentid = cvc.veq_vesselequipmentid AND nvl(veq.VEQ_ROWSTATUS, 0) = 0
                        where cvc.cvc_service in (1,2,4,5) 
                        and nvl(cvc.cvc_rowstatus, 0) = 0 
                        and cvc.cvc_priority is not NULL";
        // An aggregate query always returns exactly one row, so QueryFirstAsync has a row to read
        // even when nothing matches.
        return _dbConnection.QueryFirstAsync<bool>(sql);
    }
}
