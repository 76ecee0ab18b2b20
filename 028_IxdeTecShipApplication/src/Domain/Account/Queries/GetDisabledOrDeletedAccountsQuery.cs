/*
 * Returns the ids of every account whose USR_ROWSTATUS is 1 or more, as a materialized list; a
 * null status counts as 0 and is excluded.
 */
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Account.Queries;

public record GetDisabledOrDeletedAccountsQuery : IRequest<IReadOnlyCollection<long>>;

public class GetDisabledOrDeletedAccountsHandler : BaseHandler, IRequestHandler<GetDisabledOrDeletedAccountsQuery, IReadOnlyCollection<long>>
{
    private const string Sql = @"SELECT usr.USR_USERID
FROM DV_USER usr
WHERE COALESCE(usr.USR_ROWSTATUS, 0) >= 1";
    public GetDisabledOrDeletedAccountsHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<IReadOnlyCollection<long>> Handle(GetDisabledOrDeletedAccountsQuery query, CancellationToken cancellationToken)
    {
        // CommandDefinition passes the cancellation token to the query, which the parameter-only
        // calls in the other handlers do not do.
        return (await _dbConnection.QueryAsync<long>(
            new CommandDefinition(
                commandText: Sql,
                cancellationToken: cancellationToken))).ToList();
    }
}
