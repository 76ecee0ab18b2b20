/*
 * Overwrites the address, mask, NAT, block and description fields of one internal route inside a
 * transaction. Handle commits only when EditInternalRoute reports exactly one updated row.
 * Otherwise it returns BadRequest and the transaction is disposed without a commit. Rank, row
 * status and the external-only columns keep their values.
 */
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Router.Internal.Commands;

public class EditInternalRouteCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
    public CreateInternalRouteDto InternalRoute { get; set; }
}

public class EditInternalRouteHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<EditInternalRouteCommand, ErrorResult>
{
    public async Task<ErrorResult> Handle(EditInternalRouteCommand command, CancellationToken cancellationToken)
    {
        var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        try
        {
            // Zero updated rows, for example from an id with no matching route, produce this
            // failure result.
            if (!await EditInternalRoute(command.Id, command.InternalRoute))
                return ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not edit internal router");

            await transaction.CommitAsync(cancellationToken);

            return ErrorResult.Success();
        }
        finally
        {
            // Releases the transaction alike on success, on the failure return and on an
            // exception.
            if (transaction is not null)
                await transaction.DisposeAsync();
        }


    }

    private async Task<bool> EditInternalRoute(long id, CreateInternalRouteDto internalRoute)
    {
        // Matches only on the tunnel id, so the route's rank band is not checked here.
        var query = @"UPDATE DV_DUACORETUNNEL
                        SET DCT_ADAPTERIP = :AdapterIp,
                            DCT_SOURCENETMASK = :Source,
                            DCT_DESTNETMASK = :Destination,
                            DCT_NAT = :Nat,
                            DCT_BLOCK = :Block,
                            DCT_DESCRIPTION = :Description
                        WHERE DCT_DUACORETUNNELID = :ConfigId";

        // ConfigId holds the route's tunnel id used in the WHERE clause. The two booleans become 1
        // or 0.
        var parameters = new
        {
            ConfigId = id,
            internalRoute.AdapterIp,
            internalRoute.Source,
            internalRoute.Destination,
            internalRoute.Description,
            Nat = internalRoute.Nat ? 1 : 0,
            Block = internalRoute.Block ? 1 : 0
        };

        return (await _dbConnection.ExecuteAsync(query, parameters)) == 1;
    }
}
