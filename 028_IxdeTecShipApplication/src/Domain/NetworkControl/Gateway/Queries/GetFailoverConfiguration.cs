/*
 * Reads the three failover flags for one carrier vessel configuration through a MediatR query and
 * its Dapper-backed handler. The handler joins vessel equipment to the carrier vessel
 * configuration on the equipment id and filters by the requested carrier vessel id. It maps the
 * first matching row onto a FailoverConfigurationDto. A missing row becomes a NotFound failure;
 * otherwise the dto is returned as a success.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Dtos.NetworkControl.Gateway;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Gateway.Queries;

public class GetFailoverConfigurationQuery : IRequest<(FailoverConfigurationDto, ErrorResult)>
{
    public double CarrierVesselId { get; set; }
}

public class GetFailoverConfigurationHandler : BaseHandler, IRequestHandler<GetFailoverConfigurationQuery, (FailoverConfigurationDto, ErrorResult)>
{
    public GetFailoverConfigurationHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<(FailoverConfigurationDto, ErrorResult)> Handle(GetFailoverConfigurationQuery query, CancellationToken cancellationToken)
    {
        const string sql = """
                           SELECT VEQ_FAILOVEROVERRIDE AllowOverride,
                               VEQ_FAILOVERAUTOTEST AllowAutoTest,
                               veq.VEQ_FAILOVERINITASONLINE InitAsOnline
                           FROM DV_VESSELEQUIPMENT veq
                           INNER JOIN DV_CARRIERVESSELCONF cvc
                               ON veq.VEQ_VESSELEQUIPMENTID = cvc.VEQ_VESSELEQUIPMENTID
                           WHERE cvc.CVC_CARRIERVESSELID = :CarrierVesselId
                           """;

        // If several equipment rows match, only the first is used. Dapper fills the dto by
        // matching the column aliases to its property names.
        var result = await _dbConnection.QueryFirstOrDefaultAsync<FailoverConfigurationDto>(sql, new { query.CarrierVesselId });

        return result == null
            ? ErrorResult.Failure<FailoverConfigurationDto>(HttpStatusCode.NotFound, $"No permissions found for gateway with MethodId: {query.CarrierVesselId}")
            : ErrorResult.Success(result);
    }
}
