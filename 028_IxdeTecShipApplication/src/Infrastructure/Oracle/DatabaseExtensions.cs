/*
 * Registers Oracle access for dependency injection. Settings come from configuration when a
 * debugger is attached and from the registry otherwise. Dapper is told how to send and read
 * DateTime values, and each scope gets its own connection, opened when it is created.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Oracle.ManagedDataAccess.Client;
using Dapper;

namespace IxdeTec.Ship.Application.Infrastructure.Oracle;

public static class DatabaseExtensions
{
    public static void AddOracleSupport(this IServiceCollection services, IConfiguration configuration)
    {
        OracleSettings oracleSettings = Debugger.IsAttached
            ? configuration.GetSection(nameof(OracleSettings)).Get<OracleSettings>()
            : RegistryHelper.ReadOracleSettingsFromRegistry();
        SqlMapper.AddTypeMap(typeof(DateTime), DbType.Date);
        SqlMapper.AddTypeHandler(new DateTimeHandler());
        // Settings are read once at registration and captured by the factory, so every scope's
        // connection uses the same connection string.
        services.AddScoped(_ => CreateOracleConnection(oracleSettings));
    }

    private static DbConnection CreateOracleConnection(OracleSettings oracleSettings)
    {
        var connection = new OracleConnection(oracleSettings.ConnectionString);
        try
        {
            connection.Open();
            return connection;
        }
        catch (OracleException)
        {
            throw;
        }
    }
}
