/*
 * Renumbers the ranks of the company rules, or of the non-company rules, to consecutive values
 * starting at 1 while keeping their current order.
 */
using IxdeTec.Ship.Application.Infrastructure;

using Dapper;

using MediatR;

using System.Data.Common;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.HttpProxy.Rule.Commands;

public class UpdateHttpProxyRuleRanksCommand : IRequest<ErrorResult>
{
    public bool CompanyRules {  get; set; }
}

public class UpdateHttpProxyRuleRanksHandler : BaseHandler, IRequestHandler<UpdateHttpProxyRuleRanksCommand, ErrorResult>
{
    public UpdateHttpProxyRuleRanksHandler(DbConnection dbConnection)
        : base(dbConnection)
    {
    }

    public async Task<ErrorResult> Handle(UpdateHttpProxyRuleRanksCommand command, CancellationToken cancellationToken)
    {
        IEnumerable<long> rules = await GetRules(command.CompanyRules);

        const string sql =
                        @"UPDATE DV_WEB4SEARULE
                        SET WSR_RANK = :Rank
                        WHERE WSR_RULEID = :Id";

        // Each id gets its position plus one as its rank; ids 15, 9, 22 read in rank order become
        // ranks 1, 2, 3, and success needs one updated row per id.
        return await _dbConnection.ExecuteAsync(sql, rules.Select((r, i) => new { Id = r, Rank = i + 1 })) == rules.Count() ? ErrorResult.Success() : ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not delete http proxy rule");
    }

    private Task<IEnumerable<long>> GetRules(bool companyRules)
    {
        const string sql =
                        @"SELECT wsr.WSR_RULEID
                        FROM DV_WEB4SEARULE wsr
                        WHERE wsr.WSR_COMPANYRULE = :CompanyRules
                        ORDER BY wsr.WSR_RANK ASC";

        // The flag is compared as 0 or 1, so rules whose WSR_COMPANYRULE is null are not
        // renumbered.
        return _dbConnection.QueryAsync<long>(sql, new { CompanyRules = Convert.ToInt32(companyRules) });
    }
}
