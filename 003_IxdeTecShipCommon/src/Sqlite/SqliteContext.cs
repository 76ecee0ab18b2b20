/*
 * Opens the local SQLite gateway database and keeps its schema current. Constructing a
 * SqliteContext runs Init, which ensures a one-row DbVersion table exists and applies any
 * migration above the stored version, so schema work finishes before any repository query on that
 * instance. CreateConnection only builds an unopened connection, and callers rely on Dapper to
 * open it.
 */
using System;
using System.Data;
using IxdeTec.Ship.Common.Infrastructure;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

#nullable disable

namespace IxdeTec.Ship.Common.Sqlite;

public class SqliteContext
{

    private protected readonly IConfiguration _configuration;

    public SqliteContext(IConfiguration configuration)
    {
        _configuration = configuration;
        Init();
    }

    public IDbConnection CreateConnection()
    {
        // The default relative data source resolves against the process's current directory; in
        // dev mode a configured "GatewayDatabase" connection string replaces it.
        var connectionString = new SqliteConnectionStringBuilder() { DataSource = "NetworkControl_gateways.db" }.ConnectionString;
        if (Utils.IsDev)
        {
            connectionString = _configuration.GetConnectionString("GatewayDatabase") ?? connectionString;
        }

        return new SqliteConnection(connectionString);
    }

    public void Init()
    {
        // Both steps share one connection, which Dapper opens and closes for each call; disposing
        // it releases it at the end.
        using (var connection = CreateConnection())
        {
            EnsureVersionTable(connection);
            ApplyMigrations(connection);
        }
    }
    #region SqliteDBVersioning

    private static void EnsureVersionTable(IDbConnection db)
    {
        // Dapper's dynamic QueryFirstOrDefault returns null when sqlite_master lists no DbVersion
        // table; the seed row with version 0 is then added, and INSERT OR IGNORE leaves an
        // existing row alone.
        if (db.QueryFirstOrDefault("SELECT name FROM sqlite_master WHERE type='table' AND name='DbVersion';") == null)
        {
            db.Execute(@"CREATE TABLE IF NOT EXISTS DbVersion (
    Version INTEGER PRIMARY KEY
);
INSERT OR IGNORE INTO DbVersion (Version) VALUES (0);");
        }
    }

    private static int GetCurrentVersion(IDbConnection connection)
    {
        // QuerySingle throws unless exactly one row exists, which the seed row from
        // EnsureVersionTable provides.
        return connection.QuerySingle<int>("SELECT Version FROM DbVersion LIMIT 1;");
    }

    // UpdateVersion is called after a migration is applied.
    private static void UpdateVersion(IDbConnection connection, int newVersion)
    {
        connection.Execute("UPDATE DbVersion SET Version = @Version;", new { Version = newVersion });
    }

    // ApplyMigrations checks the current version and applies all migrations that are needed to reach the desired version.
    private void ApplyMigrations(IDbConnection connection)
    {
        int currentVersion = GetCurrentVersion(connection);

        // A database already at version 1 or higher skips this block, so the table drop in
        // MigrateToVersion1 runs only on a new or unversioned file.
        if (currentVersion < 1)
        {
            MigrateToVersion1(connection);
            UpdateVersion(connection, 1);
        }
    }

    private static void MigrateToVersion1(IDbConnection connection)
    {
        // Migration steps to version 1
        connection.Execute(@"BEGIN TRANSACTION;

-- In case there was a pre v1 GatewayState drop it to avoid conflict
DROP TABLE IF EXISTS GatewayState;

-- Create new table with the desired schema
CREATE TABLE IF NOT EXISTS GatewayState (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    GatewayMacAddress TEXT NOT NULL,
    GatewayIp TEXT,
    Override BOOLEAN,
    Enable BOOLEAN,
    Online BOOLEAN,
    OverrideExpiration DATETIME DEFAULT NULL
);

COMMIT;");
    }

    #endregion

}
