/*
 * Lists the HTTP proxy rules with their destinations using two independent queries, one for all
 * rules with their joined names and one for all destinations, which the handler joins in memory by
 * rule id. The rule order comes from SQL, and destinations keep id order within each rule. Nothing
 * is filtered, so every stored rule and destination is returned.
 */
using System.Data.Common;
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Application.Dtos.HttpProxy.Rule;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.HttpProxy.Rule.Queries;

public class GetHttpProxyRulesQuery : IRequest<IEnumerable<HttpProxyRuleDto>>
{
}

/// <summary>
/// Uses the shared connection from BaseHandler; Handle runs its two queries on it one after the
/// other.
/// </summary>
public class GetHttpProxyRulesHandler(DbConnection dbConnection)
    : BaseHandler(dbConnection), IRequestHandler<GetHttpProxyRulesQuery, IEnumerable<HttpProxyRuleDto>>
{
    /// <summary>
    /// The rules in rank order (ship rules before company rules), each with its destinations and
    /// the names of its carrier, account group and cloud proxy server.
    /// </summary>
    public async Task<IEnumerable<HttpProxyRuleDto>> Handle(GetHttpProxyRulesQuery query, CancellationToken cancellationToken)
    {
        // Company rules name a carrier (CAT_CARRIERID), ship rules a carrier of the vessel
        // (CVC_CARRIERVESSELID), as CreateHttpProxyRuleHandler stores them.
        const string sql = @"SELECT wsr.WSR_RULEID Id,
                                    wsr.VES_VESSELID ShipId,
                                    NVL(wsr.CAT_CARRIERID, wsr.CVC_CARRIERVESSELID) CarrierId,
                                    NVL(cat.CAT_CARRIERNAME, cvc.CVC_DESCRIPTION) CarrierName,
                                    wsr.W4S_CONFIGID HttpProxyId,
                                    wsr.USG_USERGROUPID AccountGroupId,
                                    usg.USG_NAME AccountGroupName,
                                    wsr.SPX_SHOREPROXYID CloudProxyServerId,
                                    spx.SPX_DESCRIPTION CloudProxyServerName,
                                    wsr.WSR_DESCRIPTION Description,
                                    wsr.WSR_SOURCE SourceComputer,
                                    wsr.WSR_MIMETYPE MimeType,
                                    wsr.WSR_RANK Rank,
                                    wsr.WSR_PRIORITY Priority,
                                    NVL(wsr.WSR_NOSHOREPROXY, 0) NoCloudProxy,
                                    NVL(wsr.WSR_COMPANYRULE, 0) IsCompanyRule
                             FROM DV_WEB4SEARULE wsr
                             LEFT JOIN DV_CARRIER cat ON cat.CAT_CARRIERID = wsr.CAT_CARRIERID
                             LEFT JOIN DV_CARRIERVESSELCONF cvc ON cvc.CVC_CARRIERVESSELID = wsr.CVC_CARRIERVESSELID
                             LEFT JOIN DV_USERGROUP usg ON usg.USG_USERGROUPID = wsr.USG_USERGROUPID
                             LEFT JOIN DV_SHOREPROXY spx ON spx.SPX_SHOREPROXYID = wsr.SPX_SHOREPROXYID
                             ORDER BY wsr.WSR_COMPANYRULE ASC, wsr.WSR_RANK ASC";
        // All destinations are read at once in id order, so each rule's list keeps that order
        // after grouping, and there is no round trip per rule.
        const string destinationsSql = @"SELECT wrd.WSR_RULEID RuleId,
                                                wrd.WRD_DESTINATIONID Id,
                                                wrd.WRD_DESTINATION Destination
                                         FROM DV_WEB4SEARULEDEST wrd
                                         ORDER BY wrd.WRD_DESTINATIONID";

        // Rules arrive with ship rules (0) first, then company rules (1), each by ascending rank:
        // for example ship ranks 1 and 2, then company rank 1.
        var rules = (await _dbConnection.QueryAsync<HttpProxyRuleDto>(sql)).ToList();
        // ToLookup groups by rule id, so a destination whose rule id matches no rule is never
        // read.
        var destinations = (await _dbConnection.QueryAsync<(long RuleId, long Id, string Destination)>(destinationsSql)).ToLookup(d => d.RuleId);
        foreach (var rule in rules)
        {
            // Indexing a lookup with an absent key yields an empty sequence, so a rule without
            // destinations gets an empty list, not null.
            rule.Destinations = destinations[rule.Id].Select(d => new HttpProxyRuleDestinationDto { Id = d.Id, Destination = d.Destination }).ToList();
        }

        return rules;
    }
}
