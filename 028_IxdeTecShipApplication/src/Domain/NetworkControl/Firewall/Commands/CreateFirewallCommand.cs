/*
 * Creates a firewall rule owned by this vessel, with its destination addresses, and returns the
 * new rule id. The id comes from the vessel id and a sequence before the insert, so the same value
 * can key the destinations. FirewallDestinations.Insert is shared with the edit handler. The
 * commit happens only after the rule and all its destinations are written; a failed rule insert
 * returns BadRequest with a null id.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Firewall.Commands;

public class CreateFirewallCommand : IRequest<(long?, ErrorResult)>
{
    public CreateFirewallDto Firewall { get; set; }
}

/// <summary>
/// A rule made on board is the ship's own (VES_VESSELID set); its destinations go to DV_OLADESTINATION.
/// </summary>
public class CreateFirewallHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<CreateFirewallCommand, (long?, ErrorResult)>
{
    public async Task<(long?, ErrorResult)> Handle(CreateFirewallCommand command, CancellationToken cancellationToken)
    {
        // Fetched outside the transaction; it is stored in VES_VESSELID and prefixes every
        // generated id.
        var vesselId = await GetVesselId();
        var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        try
        {
            // For example, vessel 7 and sequence value 42 give rule id 7000000042.
            var id = await _dbConnection.ExecuteScalarAsync<long>(
                "SELECT (:VesselId * 1000000000) + DV_ONLINEACCESSRIGHT_SEQ.NEXTVAL FROM DUAL", new { VesselId = vesselId });

            const string sql = @"INSERT INTO DV_ONLINEACCESSRIGHT (OLA_ONLINEACCESSRIGHTID, VES_VESSELID, CAT_CARRIERID, CVC_CARRIERVESSELID,
                                    USG_USERGROUPID, SER_SERVICEID, OLA_DESCRIPTION, OLA_PRIORITY, OLA_COMPUTERRULE, OLA_SOURCECOMPUTER)
                                 VALUES (:Id, :VesselId, :CarrierId, :CarrierVesselId, :AccountGroupId, :ServiceId, :Description,
                                    :Priority, :HasComputerRule, :SourceComputer)";

            var firewall = command.Firewall;
            // Priority is cast to int for binding; HasComputerRule and SourceComputer go through
            // as given.
            if (await _dbConnection.ExecuteAsync(sql, new
                {
                    Id = id,
                    VesselId = vesselId,
                    firewall.CarrierId,
                    firewall.CarrierVesselId,
                    firewall.AccountGroupId,
                    firewall.ServiceId,
                    firewall.Description,
                    Priority = (int)firewall.Priority,
                    firewall.HasComputerRule,
                    firewall.SourceComputer
                }) != 1)
            {
                // Any row count other than 1 returns here, before CommitAsync.
                return ErrorResult.Failure<long?>(HttpStatusCode.BadRequest, "Could not create firewall rule");
            }

            await FirewallDestinations.Insert(_dbConnection, vesselId, id, firewall.Addresses);
            await transaction.CommitAsync(cancellationToken);

            // The id is returned only on the committed path.
            return ErrorResult.Success<long?>(id);
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }
}

/// <summary>
/// Inserts one DV_OLADESTINATION row per address for the rule, each id built as the vessel id times
/// 1,000,000,000 plus the next sequence value.
/// </summary>
internal static class FirewallDestinations
{
    public static async Task Insert(DbConnection dbConnection, long vesselId, long ruleId, IEnumerable<FirewallDestinationAddressDto> addresses)
    {
        const string sql = @"INSERT INTO DV_OLADESTINATION (OLD_OLADESTINATIONID, OLA_ONLINEACCESSRIGHTID, OLD_DESTINATION)
                             VALUES ((:VesselId * 1000000000) + DV_OLADESTINATION_SEQ.NEXTVAL, :RuleId, :Destination)";

        // Null addresses insert nothing, which leaves the rule with no destinations.
        foreach (var address in addresses ?? [])
        {
            await dbConnection.ExecuteAsync(sql, new { VesselId = vesselId, RuleId = ruleId, address.Destination });
        }
    }
}
