/*
 * Builds one service provider over the local ship database from in-memory settings. The first test
 * extracts the SQL statements of three program folders and runs each one in its own transaction
 * that is then rolled back. Bind values come from the schema's column types, and rows that are
 * read are checked against the properties they are read into. The second test reads a config value
 * through GetConfigValueHandler, and an unknown key must throw.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using Dapper;
using IxdeTec.Ship.Common.Domain.Queries;
using IxdeTec.Ship.Common.Oracle;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Xunit.Abstractions;

namespace IxdeTec.Ship.Common.Tests;

/// <summary>
/// Runs on the ship database that stubs/ShipDatabase/start.sh serves (port SHIPDB_PORT, 5433 by
/// default), through AddOracleSupport as the ship programs open it.
/// </summary>
public class ShipDatabaseTests(ITestOutputHelper output)
{
    /// <summary>
    /// Static, so both tests share one provider; each test opens its own scope to get a
    /// DbConnection.
    /// </summary>
    private static readonly ServiceProvider Services = Build();

    private static ServiceProvider Build()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["OracleSettings:Host"] = "127.0.0.1",
            ["OracleSettings:Port"] = Environment.GetEnvironmentVariable("SHIPDB_PORT") ?? "5433",
            ["OracleSettings:SID"] = "shipdb",
            ["OracleSettings:Username"] = "g4vessel",
            ["OracleSettings:Password"] = "g4vessel",
        }).Build();
        var services = new ServiceCollection();
        services.AddOracleSupport(configuration);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Walks up from the test binary's folder until a folder holds Program.sln. If none does,
    /// GetDirectoryName eventually yields null and Path.Combine throws.
    /// </summary>
    private static string Root()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Program.sln"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    /// <summary>
    /// Statements that cannot run as extracted, with why; everything else must run.
    /// </summary>
    private static readonly Dictionary<string, string> CannotRun = new()
    {
    };

    [Fact]
    public async Task EveryStatementOfTheShipProgramsRuns()
    {
        string[] folders = ["003_IxdeTecShipCommon", "021_IxdeTecShipWorkerService", "028_IxdeTecShipApplication"];
        var statements = ShipDatabaseSql.Extract(Root(), folders).ToList();
        var types = ShipDatabaseSql.Properties(Root(), folders);
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DbConnection>();
        // Maps column name to data type across all g4vessel tables. When a name appears in several
        // tables, the first row's type wins. Parameters uses this map to build bind values.
        var columnTypes = (await db.QueryAsync<(string, string)>(
                "SELECT column_name, data_type FROM information_schema.columns WHERE table_schema = 'g4vessel'"))
            .GroupBy(c => c.Item1).ToDictionary(g => g.Key, g => g.First().Item2);
        var failures = new List<string>();
        var rows = 0;
        foreach (var statement in statements)
        {
            // One transaction per statement, rolled back below even after a failure, so writes
            // never reach later statements or tests.
            await using var transaction = await db.BeginTransactionAsync();
            try
            {
                var parameters = ShipDatabaseSql.Parameters(statement.Sql, columnTypes);
                // Only text starting with SELECT or WITH is read as rows; anything else is
                // executed.
                if (statement.Sql.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) || statement.Sql.TrimStart().StartsWith("WITH", StringComparison.OrdinalIgnoreCase))
                {
                    var read = (await db.QueryAsync(statement.Sql, parameters, transaction)).Cast<IDictionary<string, object>>().ToList();
                    rows += read.Count;
                    // Only the first mismatching row of a statement is reported.
                    if (read.Select(r => ShipDatabaseSql.Mismatch(r, statement.ReadAs, types)).FirstOrDefault(m => m != null) is { } mismatch)
                        failures.Add($"{statement}: {mismatch}");
                }
                else
                {
                    await db.ExecuteAsync(statement.Sql, parameters, transaction);
                    // RETURNING … INTO hands the new row's id back through its output bind.
                    foreach (var name in parameters.ParameterNames.Where(n => Regex.IsMatch(statement.Sql, $@"\bINTO\s+:{n}\b", RegexOptions.IgnoreCase)))
                        if (parameters.Get<long?>(name) is null) failures.Add($"{statement}: no value in :{name}");
                }
                if (CannotRun.ContainsKey(statement.ToString())) failures.Add($"{statement}: runs now, drop it from CannotRun");
            }
            catch (Exception e) when (!CannotRun.ContainsKey(statement.ToString()))
            {
                failures.Add($"{statement}: {e.Message}");
            }
            catch (Exception)
            {
            }
            await transaction.RollbackAsync();
        }
        // "ran" subtracts every CannotRun entry, which counts each listed statement as having
        // failed.
        output.WriteLine($"{statements.Count} statements, {statements.Count - failures.Count - CannotRun.Count} ran, {rows} rows read");
        failures.ForEach(output.WriteLine);
        // A floor of 270 catches extraction that quietly finds too few statements.
        Assert.True(statements.Count > 270, $"only {statements.Count} statements found");
        Assert.Empty(failures);
    }

    [Fact]
    public async Task GetConfigValueReadsTheKeysValue()
    {
        using var scope = Services.CreateScope();
        var handler = new GetConfigValueHandler(scope.ServiceProvider.GetRequiredService<DbConnection>());

        Assert.Equal("roundcube", await handler.Handle(new GetConfigValue("ROUNDCUBE_CLIENT_ID"), default));
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => handler.Handle(new GetConfigValue("NO_SUCH_KEY"), default));
    }
}
