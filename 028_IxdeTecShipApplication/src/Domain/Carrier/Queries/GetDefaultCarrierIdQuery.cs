/*
 * Reads the ship's default carrier configuration id: the empty request goes to a handler that runs
 * one Dapper query on the shared DbConnection and wraps the value, null included, in a success
 * ErrorResult.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Carrier.Queries;

/// <summary>The ship's default carrier configuration id (DV_VESSEL.VES_DEFAULTCARRIERVESSELID).</summary>
public class GetDefaultCarrierIdQuery : IRequest<(long?, ErrorResult)>
{
}

public class GetDefaultCarrierIdQueryHandler : BaseHandler, IRequestHandler<GetDefaultCarrierIdQuery, (long?, ErrorResult)>
{
    public GetDefaultCarrierIdQueryHandler(DbConnection dbConnection) : base(dbConnection)
    { }

    public async Task<(long?, ErrorResult)> Handle(GetDefaultCarrierIdQuery query, CancellationToken cancellationToken)
    {
        // Null until SetDefaultCarrierIdWorker has set it; that is no error.
        var defaultCarrierId = await _dbConnection.QueryFirstOrDefaultAsync<long?>(
            "SELECT VES_DEFAULTCARRIERVESSELID FROM DV_VESSEL");

        // An empty DV_VESSEL also yields null, since QueryFirstOrDefaultAsync returns the default
        // when no row comes back; the handler has no failure path of its own.
        return ErrorResult.Success(defaultCarrierId);
    }
}
