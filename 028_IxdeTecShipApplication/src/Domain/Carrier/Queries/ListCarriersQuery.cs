using IxdeTec.Ship.Application.Dtos.Carrier;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Carrier.Queries;

public class ListCarriersQuery : IRequest<IEnumerable<CarrierDto>>
{
    public CarrierFilter CarrierFilter { get; set; }
}

/// <summary>The query-string filter of the carrier list; an unset field does not filter.</summary>
public class CarrierFilter
{
    public bool? PartOfLcr { get; set; }
    public bool? TlsEnabled { get; set; }
}

/// <summary>
/// The carrier configurations that are not deleted (row status below 2), by priority.
/// </summary>
public class ListCarriersQueryHandler : BaseHandler, IRequestHandler<ListCarriersQuery, IEnumerable<CarrierDto>>
{
    public ListCarriersQueryHandler(DbConnection dbConnection) : base(dbConnection)
    { }

    public async Task<IEnumerable<CarrierDto>> Handle(ListCarriersQuery query, CancellationToken cancellationToken)
    {
        var carriers = await _dbConnection.QueryAsync<CarrierDto>(GetCarrierQueryHandler.CarrierSql +
            " WHERE NVL(cvc.CVC_ROWSTATUS, 0) < 2 ORDER BY NVL(cvc.CVC_PRIORITY, 0), cvc.CVC_CARRIERVESSELID");

        var filter = query.CarrierFilter;
        return carriers.Where(c => (filter?.PartOfLcr is not { } lcr || c.PartOfLcr == lcr) &&
                                   (filter?.TlsEnabled is not { } tls || c.TlsEnabled == tls)).ToList();
    }
}
