/*
 * Reads an integer port from the dv_vessel column named in the request, returning 0 for a rejected
 * name.
 */
using System.Text.RegularExpressions;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Kestrel.Queries;

public record GetKestrelPortQuery(string ServerName) : IRequest<int>;

public class GetKestrelPortQueryHandler : BaseHandler, IRequestHandler<GetKestrelPortQuery, int>
{
    private static readonly Regex ColumnNamePattern = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    public GetKestrelPortQueryHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<int> Handle(GetKestrelPortQuery query, CancellationToken cancellationToken)
    {
        // The name is spliced into the SQL text, so only identifier-shaped names pass; null or
        // anything else yields 0.
        if (query.ServerName is null || !ColumnNamePattern.IsMatch(query.ServerName))
        {
            return default;
        }

        var sql = $"SELECT {query.ServerName} FROM dv_vessel";
        
        // Only the first row is read, and no rows also gives 0.
        var port = await _dbConnection.QueryFirstOrDefaultAsync<int>(sql);
        return port;
    }
}
