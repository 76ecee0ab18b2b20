/*
 * A parameterless MediatR query and its handler, which reads the available carrier configurations
 * with Dapper and maps each row to BaseCarrierDto by column alias.
 */
using IxdeTec.Ship.Application.Dtos.Carrier;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Carrier.Queries;

public class GetAvailableCarriersQuery : IRequest<IEnumerable<BaseCarrierDto>>
{
}

/// <summary>
/// The carrier configurations in use: enabled (row status 0) on equipment that is not deleted.
/// </summary>
public class GetAvailableCarriersQueryHandler : BaseHandler, IRequestHandler<GetAvailableCarriersQuery, IEnumerable<BaseCarrierDto>>
{
    public GetAvailableCarriersQueryHandler(DbConnection dbConnection) : base(dbConnection)
    { }

    public Task<IEnumerable<BaseCarrierDto>> Handle(GetAvailableCarriersQuery query, CancellationToken cancellationToken)
    {
        // Null row statuses and priorities count as 0. Rows are ordered by priority, lowest first,
        // then by id within equal priority, so a configuration with no priority sorts with those
        // of priority 0. Status is always 0 in the result, because the WHERE clause keeps only
        // such rows.
        var sql = @"SELECT cvc.CVC_CARRIERVESSELID Id,
                           cvc.CVC_DESCRIPTION Description,
                           veq.VEQ_DESCRIPTION Equipment,
                           cat.CAT_CARRIERNAME Carrier,
                           cat.CAT_CARRIERID CarrierId,
                           NVL(cvc.CVC_ROWSTATUS, 0) Status
                    FROM DV_CARRIERVESSELCONF cvc
                    JOIN DV_VESSELEQUIPMENT veq ON veq.VEQ_VESSELEQUIPMENTID = cvc.VEQ_VESSELEQUIPMENTID AND NVL(veq.VEQ_ROWSTATUS, 0) = 0
                    JOIN DV_CARRIER cat ON cat.CAT_CARRIERID = veq.CAT_CARRIERID
                    WHERE NVL(cvc.CVC_ROWSTATUS, 0) = 0
                    ORDER BY NVL(cvc.CVC_PRIORITY, 0), cvc.CVC_CARRIERVESSELID";
        return _dbConnection.QueryAsync<BaseCarrierDto>(sql);
    }
}
