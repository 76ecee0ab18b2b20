/*
 * Reads a single configuration value by key from the DV_CONFIGKEYVALUE table through Dapper on the
 * injected DbConnection, as a MediatR request that returns a string.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MediatR;
using Microsoft.Extensions.Configuration;

namespace IxdeTec.Ship.Common.Domain.Queries;

public record GetConfigValue(string Key) : IRequest<string>;

public class GetConfigValueHandler : IRequestHandler<GetConfigValue, string>
{
    private readonly DbConnection _dbConnection;

    public GetConfigValueHandler(DbConnection dbConnection)
    {
        _dbConnection = dbConnection;
    }

    public async Task<string> Handle(GetConfigValue request, CancellationToken cancellationToken)
    {
        // ":Key" is an Oracle-style bind variable filled from the anonymous object's Key property;
        // QuerySingleAsync throws when the key matches no row or more than one.
        var query = @"
                SELECT dc.CKV_VALUE
                FROM DV_CONFIGKEYVALUE dc
                WHERE dc.CKV_KEY = :Key";

        return await _dbConnection.QuerySingleAsync<string>(query, new { request.Key });
    }
}
