/*
 * Wires Oracle access into dependency injection. It picks the connection settings and registers
 * Dapper's global handling for DateTime and bool. It also registers scoped DbConnection and
 * OracleConnection services, each of which opens a new connection when resolved.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Oracle.ManagedDataAccess.Client;
using IxdeTec.Ship.Common.Infrastructure;

namespace IxdeTec.Ship.Common.Oracle;

public static class DatabaseExtensions
{
    public static void AddOracleSupport(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<OracleSettings>(configuration.GetSection("OracleSettings"));

        // On Windows outside dev mode the registry wins over the OracleSettings section; the
        // choice is made once, at registration, and captured by the factories below.
        var oracleSettings = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !Utils.IsDev
            ? RegistryHelper.ReadOracleSettingsFromRegistry()
            : configuration.GetSection("OracleSettings").Get<OracleSettings>();

        // SqlMapper settings are process-wide static state, so they affect every Dapper call in
        // the process, not only this container.
        SqlMapper.AddTypeMap(typeof(DateTime), DbType.Date);
        SqlMapper.AddTypeHandler(new DateTimeHandler());
        SqlMapper.AddTypeHandler(new BoolHandler());
        // The two registrations are independent, so a scope that resolves both gets two separate
        // open connections, each disposed with its scope.
        services.AddScoped<DbConnection>(_ => CreateOracleConnection(oracleSettings));
        services.AddScoped<OracleConnection>(_ => CreateOracleConnection(oracleSettings));
    }

    private static OracleConnection CreateOracleConnection(OracleSettings oracleSettings)
    {
        var connection = new OracleConnection(oracleSettings.ConnectionString);

        try
        {
            // The option is set before Open so it applies when the session is set up; an
            // OracleException from Open reaches whoever resolved the service.
            connection.UseHourOffsetForUnsupportedTimezone = true;
            connection.Open();

            return connection;
        }
        catch (OracleException)
        {
            throw;
        }
    }
}
