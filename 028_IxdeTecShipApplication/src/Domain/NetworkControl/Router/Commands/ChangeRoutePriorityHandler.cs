/*
 * Moves one tunnel route up or down by one rank by swapping its DCT_TUNNELRANK with the
 * neighbouring route's rank. The handler opens a transaction, loads every route ordered by rank,
 * and finds the target by id. It then calls IncreasePriority or DecreasePriority, each of which
 * makes two single-row updates through SetPriority. The transaction is committed only when both
 * updates each report one affected row; after a failure result or an exception it is disposed
 * without a commit.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Router.Commands;

public class ChangeRoutePriorityHandler : BaseHandler, IRequestHandler<ChangeRoutePriorityCommand, ErrorResult>
{
    public ChangeRoutePriorityHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<ErrorResult> Handle(ChangeRoutePriorityCommand command, CancellationToken cancellationToken)
    {
        var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);
        try
        {
            var routes = await GetRoutes();
            // First throws InvalidOperationException when no route has this id, so an unknown id
            // surfaces as an exception rather than as an ErrorResult.
            var route = routes.First(r => r.Id == command.Id);
            var result = command.Action == ChangePriorityAction.Increase ? 
                await IncreasePriority(route, routes) : 
                await DecreasePriority(route, routes);
            // A non-null result is a failure, and returning here skips the commit.
            if (result != null) return result;
            
            await transaction.CommitAsync(cancellationToken);

            return ErrorResult.Success();
        }
        finally
        {
            if (transaction != null) await transaction.DisposeAsync();
        }
    }

    private async Task<ErrorResult> IncreasePriority(Route route, IEnumerable<Route> routes)
    {
        // Ranks 1 and 1001 are the tops of their bands, since a smaller number means higher
        // priority, so a route there cannot move up.
        if (route.Priority == 1 || route.Priority == 1001) 
            return ErrorResult.Failure(HttpStatusCode.BadRequest, "Already minimum priority");

        // Swaps with the route one rank smaller, so rank 5 trades with rank 4. First throws if no
        // route holds that rank.
        var nextRoute = routes.First(r => r.Priority == (route.Priority - 1));
        
        // The second update runs only if the first changed exactly one row.
        var success = await SetPriority(route.Id, nextRoute.Priority);
        if (success) success = await SetPriority(nextRoute.Id, route.Priority);

        return success ? null : ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not increase priority");
    }
    
    private async Task<ErrorResult> DecreasePriority(Route route, IEnumerable<Route> routes)
    {
        // 999 is the bottom of the first band; any route with no lower-ranked neighbour is also the bottom.
        if (route.Priority == 999) return ErrorResult.Failure(HttpStatusCode.BadRequest, "Already maximum priority");
        
        // Swaps with the route ranked one lower, e.g. 5 trades with 6.
        var previousRoute = routes.FirstOrDefault(r => r.Priority == (route.Priority + 1));
        if (previousRoute == null) return ErrorResult.Failure(HttpStatusCode.BadRequest, "Already maximum priority");

        var success = await SetPriority(route.Id, previousRoute.Priority);
        if (success) success = await SetPriority(previousRoute.Id, route.Priority);

        return success ? null : ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not decrease priority");
    }

    /// <summary>
    /// Writes one route's rank and returns true only when exactly one row was updated.
    /// </summary>
    private async Task<bool> SetPriority(long id, int priority)
    {
        const string sql = """
                           UPDATE DV_DUACORETUNNEL
                                                   SET DCT_TUNNELRANK = :priority
                                                   WHERE DCT_DUACORETUNNELID = :id
                           """;
        
        var result = await _dbConnection.ExecuteAsync(sql, new { id, priority });

        return result == 1;
    }

    /// <summary>
    /// Dapper maps the Id and Priority column aliases onto these properties.
    /// </summary>
    private class Route
    {
        public long Id { get; set; }
        public int Priority { get; set; }
    }
    
    /// <summary>
    /// Returns every tunnel row with its rank, smallest rank first; no row status filter is
    /// applied.
    /// </summary>
    private Task<IEnumerable<Route>> GetRoutes()
    {
        const string sql = """
                           SELECT DCT_DUACORETUNNELID Id,
                                                       DCT_TUNNELRANK Priority
                                                FROM DV_DUACORETUNNEL
                                                ORDER BY DCT_TUNNELRANK ASC
                           """;
        
        return _dbConnection.QueryAsync<Route>(sql);
    }
}
