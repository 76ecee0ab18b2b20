/*
 * Deletes a rule with its destinations, then sends UpdateHttpProxyRuleRanksCommand through MediatR
 * to close the gap the rule leaves in the rank order of its kind.
 */
using System.Data.Common;
using System.Net;
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.HttpProxy.Rule.Commands;

public class DeleteHttpProxyRuleCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
}

public class DeleteHttpProxyRuleHandler(DbConnection dbConnection, IMediator mediator)
    : BaseHandler(dbConnection), IRequestHandler<DeleteHttpProxyRuleCommand, ErrorResult>
{
    /// <summary>
    /// Removes the rule and its destinations, then renumbers the ranks of the rules of its kind so
    /// that they stay contiguous (ChangeHttpProxyRuleRankHandler relies on that).
    /// </summary>
    public async Task<ErrorResult> Handle(DeleteHttpProxyRuleCommand command, CancellationToken cancellationToken)
    {
        // NVL maps a null flag to 0, so a null result can only mean no row has this id.
        var isCompanyRule = await _dbConnection.QueryFirstOrDefaultAsync<int?>(
            "SELECT NVL(WSR_COMPANYRULE, 0) FROM DV_WEB4SEARULE WHERE WSR_RULEID = :Id", new { command.Id });
        if (isCompanyRule is null)
            return ErrorResult.Failure(HttpStatusCode.NotFound, "Http proxy rule not found");

        await using (DbTransaction transaction = await _dbConnection.BeginTransactionAsync(cancellationToken))
        {
            // Destinations go first because they point at the rule through WSR_RULEID; an early
            // return below rolls both deletes back.
            await _dbConnection.ExecuteAsync("DELETE FROM DV_WEB4SEARULEDEST WHERE WSR_RULEID = :Id", new { command.Id });
            if (await _dbConnection.ExecuteAsync("DELETE FROM DV_WEB4SEARULE WHERE WSR_RULEID = :Id", new { command.Id }) != 1)
                return ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not delete http proxy rule");
            await transaction.CommitAsync(cancellationToken);
        }

        // Runs after the commit, outside the transaction, so a failure here leaves the rule
        // deleted; ranks 1, 2, 3 with rule 2 removed become 1, 2.
        return await mediator.Send(new UpdateHttpProxyRuleRanksCommand { CompanyRules = isCompanyRule == 1 }, cancellationToken);
    }
}
