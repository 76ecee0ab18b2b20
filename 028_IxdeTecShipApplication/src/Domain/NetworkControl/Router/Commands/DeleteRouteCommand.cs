/*
 * Soft-deletes one tunnel route by its id through a MediatR command and a primary-constructor
 * handler that issues a single Dapper update.
 */
using Dapper;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Router.Commands;

public class DeleteRouteCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
}

public class DeleteRouteHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<DeleteRouteCommand, ErrorResult>
{
    /// <summary>
    /// A route is deleted by its row status (2), which the router lists leave out.
    /// </summary>
    public async Task<ErrorResult> Handle(DeleteRouteCommand command, CancellationToken cancellationToken)
    {
        const string sql = "UPDATE DV_DUACORETUNNEL SET DCT_ROWSTATUS = 2 WHERE DCT_DUACORETUNNELID = :Id";

        // The handler succeeds only when exactly one row changed; an unknown id changes zero rows
        // and yields BadRequest.
        return await _dbConnection.ExecuteAsync(sql, new { command.Id }) == 1
            ? ErrorResult.Success()
            : ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not delete route");
    }
}
