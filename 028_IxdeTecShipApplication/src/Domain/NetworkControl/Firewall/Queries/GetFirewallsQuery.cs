/*
 * Loads the firewall access rules from DV_ONLINEACCESSRIGHT with their carrier, account group and
 * service names, attaches each rule's destination addresses, and returns them ordered by
 * SortFirewallRules. The handler runs one query for the rules and then one query per rule through
 * GetAddresses. These are awaited one after another on the shared connection before the finished
 * list goes to the sorter.
 */
using IxdeTec.Ship.Application.Domain.NetworkControl.Firewall.Common;
using IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Firewall.Queries;

public class GetFirewallsQuery : IRequest<IEnumerable<FirewallDto>>
{
    public GetFirewallsQuery() { }
}

public class GetFirewallsHandler : BaseHandler, IRequestHandler<GetFirewallsQuery, IEnumerable<FirewallDto>>
{
    public GetFirewallsHandler(DbConnection dbConnection) : base(dbConnection) { }

    public async Task<IEnumerable<FirewallDto>> Handle(GetFirewallsQuery query, CancellationToken cancellationToken)
    {
        // CarrierName comes from the carrier vessel configuration when the rule has a vessel id,
        // and from the carrier otherwise. DECODE applies the same test to label the rule 'Ship' or
        // 'Organisation'. NVL turns the status of a missing joined row into 0, so rules with no
        // carrier vessel configuration or no user group still pass, while joined rows with a
        // status of 2 or more drop the rule.
        var sql = @"SELECT ola.OLA_ONLINEACCESSRIGHTID Id,
                               ola.OLA_DESCRIPTION Description,
                               ola.CAT_CARRIERID CarrierId,
                               ola.CVC_CARRIERVESSELID CarrierVesselId,
                               CASE WHEN ola.VES_VESSELID
                                IS NOT NULL THEN cvc.CVC_DESCRIPTION
                                ELSE cat.CAT_CARRIERNAME
                               END CarrierName,
                               ola.USG_USERGROUPID AccountGroupId,
                               usg.USG_NAME AccountGroupName,
                               ola.SER_SERVICEID ServiceId,
                               ser.SER_NAME ServiceName,
                               ola.OLA_PRIORITY Priority,
                               ola.OLA_COMPUTERRULE HasComputerRule,
                               ola.OLA_SOURCECOMPUTER  SourceComputer,
                               DECODE(ola.VES_VESSELID, NULL, 'Organisation', 'Ship') RuleType
                        FROM DV_ONLINEACCESSRIGHT ola
                        LEFT OUTER JOIN DV_VESSEL ves ON ola.VES_VESSELID = ves.VES_VESSELID
                        LEFT OUTER JOIN DV_CARRIERVESSELCONF cvc ON ola.CVC_CARRIERVESSELID = cvc.CVC_CARRIERVESSELID
                        LEFT OUTER JOIN DV_CARRIER cat ON ola.CAT_CARRIERID = cat.CAT_CARRIERID
                        LEFT OUTER JOIN DV_USERGROUP usg ON ola.USG_USERGROUPID = usg.USG_USERGROUPID
                        LEFT OUTER JOIN DV_SERVICE ser ON ola.SER_SERVICEID = ser.SER_SERVICEID
                        WHERE NVL(cvc.CVC_ROWSTATUS, 0) < 2
                              AND NVL(usg.USG_ROWSTATUS, 0) < 2";

        // Dapper buffers results by default, so the loop below sets Addresses on the same objects
        // that are later sorted.
        var firewalls = await _dbConnection.QueryAsync<FirewallDto>(sql);

        foreach (var firewall in firewalls)
        {
            // This costs one extra round trip per rule, awaited in sequence because every call
            // uses the same connection.
            firewall.Addresses = await GetAddresses(firewall.Id);
        }

        return SortFirewallRules.OrderFirewallRules(firewalls);
    }

    /// <summary>
    /// The rule id is bound to the :RuleId named parameter from the anonymous object's RuleId
    /// property.
    /// </summary>
    private Task<IEnumerable<FirewallDestinationAddressDto>> GetAddresses(long id)
    {
        return _dbConnection.QueryAsync<FirewallDestinationAddressDto>(
                @"SELECT old.OLD_OLADESTINATIONID AS AddressId, old.OLD_DESTINATION AS Destination
                 FROM DV_OLADESTINATION old WHERE old.OLA_ONLINEACCESSRIGHTID = :RuleId", new { RuleId = id });
    }
}
