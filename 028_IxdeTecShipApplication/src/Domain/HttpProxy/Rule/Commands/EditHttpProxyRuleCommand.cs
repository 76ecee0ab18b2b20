/*
 * Updates an existing rule's fields and swaps its destination rows for the ones in the DTO, all
 * inside one transaction that is committed only after both steps report the expected row counts.
 */
using System.Data.Common;
using System.Net;
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;

using MediatR;

namespace IxdeTec.Ship.Application.Domain.HttpProxy.Rule.Commands;

public class EditHttpProxyRuleCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
    public Dtos.HttpProxy.Rule.CreateHttpProxyRuleDto HttpProxyRule { get; set; }
}

public class EditHttpProxyRuleHandler(DbConnection dbConnection)
    : BaseHandler(dbConnection), IRequestHandler<EditHttpProxyRuleCommand, ErrorResult>
{
    /// <summary>
    /// Stores the rule's new values and replaces its destinations, in one transaction. Its rank and
    /// whether it is a company rule stay (ranks change through ChangeHttpProxyRuleRankCommand).
    /// </summary>
    public async Task<ErrorResult> Handle(EditHttpProxyRuleCommand command, CancellationToken cancellationToken)
    {
        await using DbTransaction transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        // The CASE reads the stored WSR_COMPANYRULE, so the carrier id lands in the column
        // matching the rule's existing kind and the DTO's IsCompanyRule is ignored.
        const string sql = @"UPDATE DV_WEB4SEARULE
                             SET CAT_CARRIERID = CASE WHEN WSR_COMPANYRULE = 1 THEN :CarrierId ELSE NULL END,
                                 CVC_CARRIERVESSELID = CASE WHEN WSR_COMPANYRULE = 1 THEN NULL ELSE :CarrierId END,
                                 USG_USERGROUPID = :AccountGroupId,
                                 W4S_CONFIGID = :HttpProxyId,
                                 SPX_SHOREPROXYID = :CloudProxyServerId,
                                 WSR_SOURCE = :SourceComputer,
                                 WSR_MIMETYPE = :MimeType,
                                 WSR_PRIORITY = :Priority,
                                 WSR_DESCRIPTION = :Description,
                                 WSR_NOSHOREPROXY = :NoCloudProxy
                             WHERE WSR_RULEID = :Id";
        var rule = command.HttpProxyRule;
        var updated = await _dbConnection.ExecuteAsync(sql, new
        {
            command.Id,
            rule.CarrierId,
            rule.AccountGroupId,
            rule.HttpProxyId,
            rule.CloudProxyServerId,
            rule.SourceComputer,
            rule.MimeType,
            Priority = (int)rule.Priority,
            rule.Description,
            NoCloudProxy = NullableBoolToInt(rule.NoCloudProxy)
        });
        // An unknown id updates 0 rows and is reported as BadRequest; returning before the commit
        // rolls the transaction back.
        if (updated != 1)
            return ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not edit http proxy rule");

        // All old destinations are removed and the new list is reinserted, so every destination
        // gets a fresh sequence id even if its value is unchanged.
        await _dbConnection.ExecuteAsync("DELETE FROM DV_WEB4SEARULEDEST WHERE WSR_RULEID = :Id", new { command.Id });
        const string destinationSql = @"INSERT INTO DV_WEB4SEARULEDEST (WRD_DESTINATIONID, WRD_DESTINATION, WSR_RULEID)
                                        VALUES (DV_WEB4SEARULEDEST_SEQ.NEXTVAL, :Destination, :Id)";
        // A null list counts as empty: the rule ends with no destinations and the count check
        // below passes as 0 == 0.
        var destinations = rule.Destinations ?? [];
        // Dapper inserts once per element and sums the affected rows, which must equal the list
        // length.
        if (await _dbConnection.ExecuteAsync(destinationSql, destinations.Select(d => new { d.Destination, command.Id })) != destinations.Count())
            return ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not edit http proxy destinations");

        await transaction.CommitAsync(cancellationToken);
        return ErrorResult.Success();
    }
}
