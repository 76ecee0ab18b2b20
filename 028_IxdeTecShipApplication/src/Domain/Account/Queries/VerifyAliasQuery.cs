/*
 * Reports whether an alias belongs to the user with a given email, comparing both email and alias
 * case-insensitively. A matching row means true.
 */
using System.Data.Common;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Account.Queries;

public record VerifyAliasQuery(string AuthenticatedAsEmail, string Alias) : IRequest<bool>;

public class VerifyAliasQueryHandler : IRequestHandler<VerifyAliasQuery, bool>
{
    private DbConnection _dbConnection;

    public VerifyAliasQueryHandler(DbConnection _dbConnection)
    {
        this._dbConnection = _dbConnection;
    }
    public async Task<bool> Handle(VerifyAliasQuery request, CancellationToken cancellationToken)
    {
        var sql = 
            $"""
             SELECT als_alias
             FROM dv_alias ali
             WHERE ali.USR_USERID = (SELECT usr_userid FROM dv_user usr WHERE lower(usr.usr_email) = lower(:AuthenticatedAsEmail))
             AND lower(als_alias) = lower(:Alias)
             """;
        // If no user has that email, the subquery yields null, no row matches and the result is
        // false.
        var result = await _dbConnection.QueryFirstOrDefaultAsync<string>(sql, new { request.AuthenticatedAsEmail, request.Alias });

        return result != null;
    }
}
