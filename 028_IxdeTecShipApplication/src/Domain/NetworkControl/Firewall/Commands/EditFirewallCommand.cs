/*
 * Updates a firewall rule's fields and then replaces its destination list, inside one transaction
 * that commits only after both steps. The owning vessel in VES_VESSELID is not changed; the vessel
 * id is read only to build ids for the new destination rows.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Dtos.NetworkControl.Firewall;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Firewall.Commands;

public class EditFirewallCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
    public CreateFirewallDto Firewall { get; set; }
}

/// <summary>The rule is updated and its destinations replaced by the ones given.</summary>
public class EditFirewallHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<EditFirewallCommand, ErrorResult>
{
    public async Task<ErrorResult> Handle(EditFirewallCommand command, CancellationToken cancellationToken)
    {
        var vesselId = await GetVesselId();
        var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        try
        {
            // Every editable column is written with whatever the DTO holds, so a field left unset
            // in Firewall overwrites the stored value with its default.
            const string sql = @"UPDATE DV_ONLINEACCESSRIGHT
                                 SET CAT_CARRIERID = :CarrierId,
                                     CVC_CARRIERVESSELID = :CarrierVesselId,
                                     USG_USERGROUPID = :AccountGroupId,
                                     SER_SERVICEID = :ServiceId,
                                     OLA_DESCRIPTION = :Description,
                                     OLA_PRIORITY = :Priority,
                                     OLA_COMPUTERRULE = :HasComputerRule,
                                     OLA_SOURCECOMPUTER = :SourceComputer
                                 WHERE OLA_ONLINEACCESSRIGHTID = :Id";

            var firewall = command.Firewall;
            // A row count other than 1 means no rule has command.Id; BadRequest is returned before
            // any destination is touched.
            if (await _dbConnection.ExecuteAsync(sql, new
                {
                    command.Id,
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
                return ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not edit firewall rule");
            }

            // All old destinations are deleted and the given ones inserted with new ids, so the
            // list in Firewall becomes the whole set; null Addresses leaves the rule with none.
            await _dbConnection.ExecuteAsync("DELETE FROM DV_OLADESTINATION WHERE OLA_ONLINEACCESSRIGHTID = :Id", new { command.Id });
            await FirewallDestinations.Insert(_dbConnection, vesselId, command.Id, firewall.Addresses);
            await transaction.CommitAsync(cancellationToken);

            return ErrorResult.Success();
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }
}
