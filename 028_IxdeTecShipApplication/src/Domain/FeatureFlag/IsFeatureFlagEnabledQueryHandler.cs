using System.Data.Common;
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.FeatureFlag;

/// <summary>
/// A flag is enabled when its DV_VESSELFEATUREFLAG row is active; an unknown flag is not enabled.
/// </summary>
public class IsFeatureFlagEnabledQueryHandler(DbConnection dbConnection)
    : BaseHandler(dbConnection), IRequestHandler<IsFeatureFlagEnabledQuery, bool>
{
    public async Task<bool> Handle(IsFeatureFlagEnabledQuery query, CancellationToken cancellationToken)
    {
        var sql = @"SELECT NVL(MAX(VFF_ISACTIVE), 0) FROM DV_VESSELFEATUREFLAG WHERE VFF_FEATUREFLAGNAME = :FeatureFlagName";
        return await _dbConnection.QueryFirstAsync<int>(sql, new { query.FeatureFlagName }) == 1;
    }
}
