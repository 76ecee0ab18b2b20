/*
 * Lists the carrier configurations that are not LCR services as ListCarriersDto rows; a
 * parameterless request is answered by one Dapper query on the injected connection.
 */
using IxdeTec.Ship.Application.Dtos.Carrier;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Carrier.Queries;

public class ListAllIpCarriersQuery : IRequest<IEnumerable<ListCarriersDto>>
{
}

/// <summary>
/// The IP carriers: configurations not deleted whose service is none of the LCR services
/// (1, 2, 4, 5, as HasLcrQuery names them), by priority.
/// </summary>
public class ListAllIpCarriersQueryHandler : BaseHandler, IRequestHandler<ListAllIpCarriersQuery, IEnumerable<ListCarriersDto>>
{
    public ListAllIpCarriersQueryHandler(DbConnection dbConnection) : base(dbConnection)
    { }

    public Task<IEnumerable<ListCarriersDto>> Handle(ListAllIpCarriersQuery query, CancellationToken cancellationToken)
    {
        // NVL maps a null service to 0, which is outside (1,2,4,5), so a configuration without a
        // service counts as IP. A null priority sorts as 0, ahead of priority 1, and the id breaks
        // ties so the order is stable.
        var sql = @"SELECT cvc.CVC_CARRIERVESSELID Id,
                           cvc.CVC_DESCRIPTION Name,
                           NVL(cvc.CVC_PRIORITY, 0) Priority
                    FROM DV_CARRIERVESSELCONF cvc
                    WHERE NVL(cvc.CVC_ROWSTATUS, 0) < 2
                    AND NVL(cvc.CVC_SERVICE, 0) NOT IN (1,2,4,5)
                    ORDER BY NVL(cvc.CVC_PRIORITY, 0), cvc.CVC_CARRIERVESSELID";
        return _dbConnection.QueryAsync<ListCarriersDto>(sql);
    }
}
