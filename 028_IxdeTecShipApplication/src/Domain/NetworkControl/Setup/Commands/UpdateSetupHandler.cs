/*
 * Saves the Network Control setup under one transaction: per-carrier bandwidth limits in
 * DV_CARRIERVESSELCONF, then the redirect, PC name and DNS settings in DV_DUACORECONFIG. Handle
 * runs the bandwidth update first and the config update second. It commits only when both report
 * the expected row counts. The first failure returns BadRequest without a commit.
 */
using IxdeTec.Ship.Application.Dtos.NetworkControl.Setup;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Setup.Commands;


public class UpdateSetupHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<UpdateSetupCommand, ErrorResult>
{
    public async Task<ErrorResult> Handle(UpdateSetupCommand command, CancellationToken cancellationToken)
    {
        var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        try
        {
            if (!await UpdateBandwidthPriorities(command.Setup.BandwidthPriorities, cancellationToken))
                return ErrorResult.Failure(System.Net.HttpStatusCode.BadRequest, "Failed to update bandwidth priorities");

            if (!await UpdateSetup(command.Setup, cancellationToken))
                return ErrorResult.Failure(System.Net.HttpStatusCode.BadRequest, "Failed to update setup");

            await transaction.CommitAsync(cancellationToken);

            return ErrorResult.Success();
        } 
        finally
        {
            if (transaction is not null)
                await transaction.DisposeAsync();
        }

        
    }

    private async Task<bool> UpdateSetup(SetupDto setup, CancellationToken _)
    {
        // The statement has no WHERE clause and updates every config row, so it counts as
        // successful only when the table holds exactly one row.
        var query = @"UPDATE DV_DUACORECONFIG dua
                        SET
	                        dua.dua_redirhttpip = :RedirectAddress,
	                        dua.dua_redirhttpportno = :RedirectPort,
	                        dua.dua_dualogpcname = :GarratoPcName,
	                        dua.dua_relaydns = :DnsRelayEnabled,
	                        dua.dua_cachedns = :DnsCachingEnabled";

        // Takes the parameters from the SetupDto properties by name, then adds the two DNS flags
        // again as integers from Convert.ToInt32.
        var parameters = new DynamicParameters(setup);
        
        parameters.Add("DnsRelayEnabled", Convert.ToInt32(setup.DnsRelayEnabled));
        parameters.Add("DnsCachingEnabled", Convert.ToInt32(setup.DnsCachingEnabled));

        return (await _dbConnection.ExecuteAsync(query, parameters)) == 1;
    }

    private async Task<bool> UpdateBandwidthPriorities(IEnumerable<BandwidthPriorityDto> bandwidthPriorities, CancellationToken _)
    {
        var query = @"UPDATE DV_CARRIERVESSELCONF
                        SET
                            CVC_WEB4SEALOWPRIBW = :LowPriorityKbps,
                            CVC_WEB4SEAMEDIUMPRIBW = :NormalPriorityKbps,
                            CVC_WEB4SEAHIGHPRIBW = :HighPriorityKbps
                        WHERE CVC_CARRIERVESSELID = :CarrierId";

        // Dapper runs the statement once per element and sums the affected rows. Success means one
        // row per element, so an empty list passes with 0 equal to 0, and a carrier id with no row
        // makes the totals differ.
        return (await _dbConnection.ExecuteAsync(query, bandwidthPriorities)) == bandwidthPriorities.Count();
    }
}
