/*
 * Creates an HTTP proxy rule and its destination rows inside one database transaction. Handle
 * inserts the rule first and reads back the generated id through an Oracle RETURNING output
 * parameter. It then inserts each destination under that id and commits only if both steps report
 * the expected row counts. The rule's rank is the next free rank among rules of the same kind,
 * company or not, and the vessel and company ids come from the base handler.
 */
using IxdeTec.Ship.Application.Infrastructure;

using Dapper;

using MediatR;

using System.Data.Common;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.HttpProxy.Rule.Commands;

public class CreateHttpProxyRuleHandler : BaseHandler, IRequestHandler<CreateHttpProxyRuleCommand, ErrorResult>
{
    public CreateHttpProxyRuleHandler(DbConnection dbConnection)
        : base(dbConnection)
    {
    }

    public async Task<ErrorResult> Handle(CreateHttpProxyRuleCommand command, CancellationToken cancellationToken)
    {
        // Any return before CommitAsync disposes the transaction uncommitted, so a failed
        // destination insert also rolls back the rule row.
        await using DbTransaction? transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        long? ruleId = await CreateHttpProxyRule(command.HttpProxyRule);

        if (!ruleId.HasValue)
            return ErrorResult.Failure(HttpStatusCode.BadRequest, $"Could not create http proxy rule");

        bool hasDestinations = await CreateDestinations(command.HttpProxyRule.Destinations, ruleId.Value);

        if (!hasDestinations)
            return ErrorResult.Failure(HttpStatusCode.BadRequest, $"Could not create http proxy destinations");

        await transaction.CommitAsync(cancellationToken);

        return ErrorResult.Success();
    }

    /// <summary>
    /// Returns the new rule id, or null when the insert did not affect exactly one row.
    /// </summary>
    private async Task<long?> CreateHttpProxyRule(Dtos.HttpProxy.Rule.CreateHttpProxyRuleDto httpProxyRule)
    {
        const string sql = 
                        @"INSERT INTO DV_WEB4SEARULE (
                            WSR_RULEID,
                            VES_VESSELID,
                            COM_COMPANYID,
                            CAT_CARRIERID,
                            CVC_CARRIERVESSELID,
                            USG_USERGROUPID,
                            W4S_CONFIGID,
                            SPX_SHOREPROXYID,
                            WSR_SOURCE,
                            WSR_RANK,
                            WSR_MIMETYPE,
                            WSR_PRIORITY,
                            WSR_DESCRIPTION,
                            WSR_NOSHOREPROXY,
                            WSR_COMPANYRULE)
                        VALUES (
                            (:VesselId * 1000000000) + DV_WEB4SEARULE_SEQ.NEXTVAL,
                            :VesselId,
                            :CompanyId,
                            :CarrierId,
                            :CarrierVesselId,
                            :AccountGroupId,
                            :HttpProxyId,
                            :CloudProxyServerId,
                            :SourceComputer,
                            :Rank,
                            :MimeType,
                            :Priority,
                            :Description,
                            :NoCloudProxy,
                            :IsCompanyRule)
                        RETURNING WSR_RULEID INTO :RuleId";

        // DTO properties fill parameters whose names match the SQL, such as :AccountGroupId and
        // :Description; the Add calls supply the rest.
        DynamicParameters param = new(httpProxyRule);

        // One carrier id feeds two columns: company rules store it in CAT_CARRIERID, other rules
        // in CVC_CARRIERVESSELID, and the unused column gets null.
        param.Add("CarrierId", httpProxyRule.IsCompanyRule ? httpProxyRule.CarrierId : null);
        param.Add("CarrierVesselId", httpProxyRule.IsCompanyRule ? null : httpProxyRule.CarrierId);
        param.Add("VesselId", await GetVesselId());
        param.Add("CompanyId", await GetCompanyId());

        // Computed before the insert, so the new rule goes after the last existing rule of its
        // kind.
        param.Add("Rank", await GetNextRank(httpProxyRule.IsCompanyRule));
        param.Add("NoCloudProxy", NullableBoolToInt(httpProxyRule.NoCloudProxy));
        param.Add("IsCompanyRule", NullableBoolToInt(httpProxyRule.IsCompanyRule));
        // Receives WSR_RULEID from RETURNING; the id is the vessel id times 1000000000 plus the
        // sequence value, e.g. vessel 7 and sequence 42 give 7000000042.
        param.Add("RuleId", dbType: System.Data.DbType.Int64, direction: System.Data.ParameterDirection.Output);

        return await _dbConnection.ExecuteAsync(sql, param) != 1 ? null : param.Get<long?>("RuleId");
    }

    private async Task<bool> CreateDestinations(IEnumerable<Dtos.HttpProxy.Rule.HttpProxyRuleDestinationDto> destinations, long ruleId)
    {
        const string sql = 
                        @"INSERT INTO DV_WEB4SEARULEDEST (
                            WRD_DESTINATIONID,
                            WRD_DESTINATION,
                            WSR_RULEID)
                        VALUES (
                            DV_WEB4SEARULEDEST_SEQ.NEXTVAL,
                            :Destination,
                            :ruleId)";

        // Dapper runs the insert once per element and sums the affected rows, so success means one
        // row per destination; an empty list gives 0 == 0 and succeeds.
        return await _dbConnection.ExecuteAsync(sql, destinations.Select(d => new { d.Destination, ruleId })) == destinations.Count();
    }

    /// <summary>
    /// Highest rank among rules of the requested kind plus one, with NVL making the first rule rank
    /// 1; existing ranks 1 to 3 give 4.
    /// </summary>
    private Task<int?> GetNextRank(bool isCompanyRule)
    {
        const string sql = 
                        @"SELECT NVL(MAX(dws.WSR_RANK), 0) + 1
                        FROM DV_WEB4SEARULE dws
                        WHERE WSR_COMPANYRULE = :IsCompanyRule";
        return _dbConnection.QueryFirstOrDefaultAsync<int?>(sql, new { IsCompanyRule = Convert.ToInt32(isCompanyRule) });
    }
}
