/*
 * Swaps an HTTP proxy rule's rank with the neighbouring rule inside one database transaction.
 * Handle loads every rule, sorted by company flag and then by rank, and finds the target by Id. It
 * then swaps the target with the neighbour that has the same IsCompanyRule value: Increase uses
 * the rank number one lower, and any other action uses the rank number one higher. Each swap is
 * two single-row updates. The transaction is committed only when both updates succeed; after an
 * error result or an exception it is disposed without a commit.
 */
using IxdeTec.Ship.Application.Dtos.HttpProxy.Rule;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.HttpProxy.Rule.Commands
{
    public class ChangeHttpProxyRuleRankHandler(DbConnection dbConnection)
        : BaseHandler(dbConnection), IRequestHandler<ChangeHttpProxyRuleRankCommand, ErrorResult>
    {
        public async Task<ErrorResult> Handle(ChangeHttpProxyRuleRankCommand command, CancellationToken cancellationToken)
        {
            var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);
            try
            {
                var rules = await GetRules();
                // First throws InvalidOperationException when no rule has the requested Id.
                var rule = rules.First(x => x.Id == command.Id);

                // Any action other than Increase is handled as a decrease.
                ErrorResult? error = command.Action switch
                {
                    ChangeRankAction.Increase => await IncreaseRank(rule, rules),
                    _ => await DecreaseRank(rule, rules),
                };
                if (error is not null)
                    return error;

                await transaction.CommitAsync(cancellationToken);
                return ErrorResult.Success();
            }
            finally
            {
                if (transaction is not null)
                    await transaction.DisposeAsync();
            }
        }

        private Task<IEnumerable<HttpProxyRuleDto>> GetRules()
        {
            var sql = @"SELECT wsr.WSR_RULEID Id,
                               wsr.WSR_RANK Rank,
                               wsr.WSR_COMPANYRULE IsCompanyRule
                        FROM DV_WEB4SEARULE wsr
                        ORDER BY wsr.WSR_COMPANYRULE ASC,
                                 wsr.WSR_RANK ASC";
            return _dbConnection.QueryAsync<HttpProxyRuleDto>(sql);
        }

        private async Task<ErrorResult?> IncreaseRank(HttpProxyRuleDto rule, IEnumerable<HttpProxyRuleDto> rules)
        {
            // Rank 1 is the top position. Increasing means taking the next smaller number: for
            // example, rank 3 trades places with rank 2 in the same group.
            if (rule.Rank == 1)
                return ErrorResult.Failure(HttpStatusCode.BadRequest, "Already maximum rank");

            // First throws when no rule in the same group holds Rank - 1, so this assumes the
            // ranks in a group have no gaps.
            var nextRule = rules.First(x => x.Rank == rule.Rank - 1 && x.IsCompanyRule == rule.IsCompanyRule);

            // If the first update fails, the second is skipped and the failure result is returned
            // before the commit.
            var result = await SetRank(rule.Id, nextRule.Rank);
            if (result)
                result = await SetRank(nextRule.Id, rule.Rank);

            return result ? null : ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not increase rank");
        }

        private async Task<ErrorResult?> DecreaseRank(HttpProxyRuleDto rule, IEnumerable<HttpProxyRuleDto> rules)
        {
            // When no rule in the same group has Rank + 1, the rule is already last in its group.
            var prevRule = rules
                .FirstOrDefault(x => x.Rank == rule.Rank + 1 && x.IsCompanyRule == rule.IsCompanyRule);
            if (prevRule is null)
                return ErrorResult.Failure(HttpStatusCode.BadRequest, "Already minimum rank");

            var result = await SetRank(rule.Id, prevRule.Rank);
            if (result)
                result = await SetRank(prevRule.Id, rule.Rank);

            return result ? null : ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not decrease rank");
        }

        private async Task<bool> SetRank(long id, int rank)
        {
            var sql = @"UPDATE DV_WEB4SEARULE
                        SET WSR_RANK  = :rank
                        WHERE WSR_RULEID = :id";

            var parameters = new
            {
                id,
                rank
            };
            var count = await _dbConnection.ExecuteAsync(sql, parameters);
            // The update counts as a success only when exactly one row matched the Id.
            var result = count == 1;
            return result;
        }
    }
}
