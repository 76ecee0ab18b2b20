/*
 * Overwrites the editable fields of one external route, found by its id, inside a transaction.
 * Handle opens the transaction, runs the UPDATE through EditExternalRoute, and commits only when
 * exactly one row changed. Any other count returns BadRequest without a commit. Rank and row
 * status are not part of the update, so the route keeps its place in the order.
 */
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Router.External.Commands;

public class EditExternalRouteCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
    public CreateExternalRouteDto ExternalRoute { get; set; }
}

public class EditExternalRouteHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<EditExternalRouteCommand, ErrorResult>
{
    public async Task<ErrorResult> Handle(EditExternalRouteCommand command, CancellationToken cancellationToken)
    {
        var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        try
        {
            // An id that matches no route updates zero rows and ends up here.
            if (!await EditExternalRoute(command.Id, command.ExternalRoute))
                return ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not edit external router");

            await transaction.CommitAsync(cancellationToken);

            return ErrorResult.Success();
        }
        finally
        {
            // Runs on every exit path, including the early failure return and exceptions, so the
            // transaction is released in each case.
            if (transaction is not null)
                await transaction.DisposeAsync();
        }
    }

    private async Task<bool> EditExternalRoute(long id, CreateExternalRouteDto externalRoute)
    {
        var query = @"UPDATE DV_DUACORETUNNEL
                        SET CVC_CARRIERVESSELID = :CarrierVesselId,
                            DCT_ADAPTERIP = :AdapterIp,
                            DCT_SOURCENETMASK = :Source,
                            DCT_DESTNETMASK = :Destination,
                            DCT_DNSSERVER = :DnsServer,
                            DNS_DNSFILTERID = :DnsFilterId,
                            DCT_NAT = :Nat,
                            DCT_MTU = :Mtu,
                            DCT_FAILOVERTIMEOUT = :Timeout
                        WHERE DCT_DUACORETUNNELID = :ConfigId";

        // ConfigId carries the route's own DCT_DUACORETUNNELID, not a config id. Nat is stored as
        // 1 or 0.
        var parameters = new
        {
            externalRoute.CarrierVesselId,
            externalRoute.AdapterIp,
            externalRoute.Source,
            externalRoute.Destination,
            externalRoute.DnsServer,
            externalRoute.DnsFilterId,
            externalRoute.Mtu,
            externalRoute.Timeout,
            ConfigId = id,
            Nat = externalRoute.Nat ? 1 : 0
        };

        // Succeeds only when exactly one row was updated.
        return (await _dbConnection.ExecuteAsync(query, parameters)) == 1;
    }
}
