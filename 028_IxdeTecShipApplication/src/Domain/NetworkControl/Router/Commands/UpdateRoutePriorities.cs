/*
 * Renumbers the routes of one priority band into consecutive ranks that begin at a given value.
 * The handler reads the band's routes in rank order: a start above 1000 selects ranks over 1000,
 * and any other start selects ranks under 1000. It then writes StartPriority plus each route's
 * position back in one batched Dapper update. The command succeeds only if the affected-row total
 * equals the number of routes read.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Router.Commands;

public class UpdateRoutePrioritiesCommand : IRequest<ErrorResult>
{
    public int StartPriority { get; set; }
}

public class UpdateRoutePrioritiesHandler : BaseHandler, IRequestHandler<UpdateRoutePrioritiesCommand, ErrorResult>
{
    public UpdateRoutePrioritiesHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<ErrorResult> Handle(UpdateRoutePrioritiesCommand command, CancellationToken cancellationToken)
    {
        var routes = await GetRoutes(command.StartPriority);
        const string sql = """
                           UPDATE DV_DUACORETUNNEL
                                                   SET DCT_TUNNELRANK = :Priority
                                                   WHERE DCT_DUACORETUNNELID = :Id
                           """;

        // Dapper runs the statement once for each element. For example, start 1001 with ranks 1003
        // and 1007 writes 1001 and 1002.
        var rows = await _dbConnection.ExecuteAsync(sql, routes.Select((r, i) => new
        {
            r.Id,
            Priority = command.StartPriority + i
        }));

        // An empty band gives zero rows for zero routes and so counts as a success.
        return rows == routes.Count() 
            ? ErrorResult.Success() 
            : ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not update priorities");
    }
    
    private Task<IEnumerable<(long Id, int Priority)>> GetRoutes(int startPriority)
    {
        // The interpolated part is only ">" or "<", chosen from startPriority. A route ranked
        // exactly 1000 falls into neither band.
        var sql = $"""
                           SELECT DCT_DUACORETUNNELID Id,
                                                       DCT_TUNNELRANK Priority
                                                FROM DV_DUACORETUNNEL
                                                WHERE DCT_TUNNELRANK {(startPriority > 1000 ? ">" : "<")} 1000
                                                ORDER BY DCT_TUNNELRANK ASC
                           """;
        
        return _dbConnection.QueryAsync<(long Id, int Priority)>(sql);
    }
}
