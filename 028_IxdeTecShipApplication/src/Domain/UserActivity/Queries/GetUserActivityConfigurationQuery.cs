/*
 * Decides whether user-activity auditing is on for the current vessel by combining the company
 * flag with the vessel's own flag in one SQL query for the vessel id that BaseHandler supplies.
 */
using IxdeTec.Ship.Application.Dtos.UserActivity;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.UserActivity.Queries;

public class GetUserActivityConfigurationQuery : IRequest<UserActivityConfigurationDto>
{
}

public class GetUserActivityConfigurationQueryHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<GetUserActivityConfigurationQuery, UserActivityConfigurationDto>
{
    public async Task<UserActivityConfigurationDto> Handle(GetUserActivityConfigurationQuery query, CancellationToken cancellationToken)
    {
        var vesselId = await GetVesselId();

        // Traced cases: company 1 with vessel 2 gives 1, company 1 with vessel 0 gives 0, and
        // company 0 with vessel 1 gives 1. With company 1 and a null vessel flag the comparison is
        // unknown, so the result is 0. If no company matches, the null company flag also gives 0.
        var sqlCommand = @"SELECT
                    CASE 
                        WHEN com.COM_USERACTIVITYAUDITENABLED = 1 AND
                             ves.VES_USERACTIVITYAUDITENABLED <> 0  
                        THEN 1
                        WHEN com.COM_USERACTIVITYAUDITENABLED = 0 AND
                             ves.VES_USERACTIVITYAUDITENABLED = 1
                        THEN 1
                        ELSE 0
                    END AS UserActivityAuditEnabled
                  FROM DV_VESSEL ves
                  LEFT JOIN DV_COMPANY com ON com.COM_COMPANYID = ves.COM_COMPANYID
                  WHERE ves.VES_VESSELID = :VesselId";

        // Returns null if no vessel row has this id.
        return await _dbConnection.QueryFirstOrDefaultAsync<UserActivityConfigurationDto>(sqlCommand, new
        {
            VesselId = vesselId,
        });
    }
}
