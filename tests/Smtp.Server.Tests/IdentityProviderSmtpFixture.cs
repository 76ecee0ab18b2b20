/*
 * Runs a private ship database cluster, then the inherited identity-provider setup, then 001 wired
 * to the services that setup exposes, and gives tests SQL helpers on that cluster. The database
 * must be up and SHIPDB_PORT set before base.InitializeAsync runs, because the inherited fixture
 * reads that variable. VES_SMTPPORT is written before 001 starts, so 001 listens on the chosen
 * port. Teardown runs in reverse order: 001 first, then the inherited services, then the cluster
 * and its folder.
 */
using BranoLin.Client.Tests;
using Npgsql;

namespace Smtp.Server.Tests;

/// <summary>
/// 022 with the cloud stand-in, 027, 013 and 009, started by tests/BranoLin.Client.Tests' fixture
/// (its file linked here) on a ship database cluster of this fixture's own (SHIPDB_PORT of this test
/// process points there, as that fixture reads it), and 001 pointed at that 013 and 022. The
/// vessel's VES_SMTPPORT is set to a free port, where 001 then listens.
/// </summary>
public class IdentityProviderSmtpFixture : IdentityProviderFixture, IAsyncLifetime
{
    private readonly int _databasePort = TestRun.FreePort();
    private readonly string _databaseFolder = Path.Combine(Path.GetTempPath(), "smtp-shipdb-" + Guid.NewGuid().ToString("N")[..8]);

    public SmtpServerProcess Smtp { get; private set; }
    public string DatabaseConnectionString =>
        $"Host=127.0.0.1;Port={_databasePort};Database=shipdb;Username=g4vessel;Password=g4vessel";

    /// <summary>
    /// The class lists IAsyncLifetime again, so the interface maps to these new methods rather than
    /// the base ones. Each one calls its base method at the point its order needs.
    /// </summary>
    public new async Task InitializeAsync()
    {
        await TestRun.StartShipDatabase(_databasePort, _databaseFolder);
        Environment.SetEnvironmentVariable("SHIPDB_PORT", _databasePort.ToString());
        var smtpPort = TestRun.FreePort();
        await Execute("UPDATE DV_VESSEL SET VES_SMTPPORT = @port", ("port", smtpPort));

        await base.InitializeAsync();
        Smtp = new SmtpServerProcess(new()
        {
            ["ServiceAddressOptions__ShipApiGrpcAddress"] = ShipApiGrpcUrl,
            ["ServiceAddressOptions__AccessClientAddress"] = Url,
            ["ServiceAddressOptions__AccessClientGrpcAddress"] = GrpcUrl,
            ["ServiceAddressOptions__LinkClientAddress"] = LinkClientUrl.TrimEnd('/'),
        });
        // Waits up to 90 seconds; WaitForListening also sets Smtp.Port, which Smtp.Connect uses.
        await Smtp.WaitForListening(smtpPort, 90);
    }

    public new async Task DisposeAsync()
    {
        Smtp?.Dispose();
        await base.DisposeAsync();
        await TestRun.StopShipDatabase(_databaseFolder);
        // Removed recursively only after the cluster has been stopped.
        Directory.Delete(_databaseFolder, true);
    }

    /// <summary>
    /// Opens a fresh connection per call and returns column 0 of every row as a string; no rows
    /// give an empty list.
    /// </summary>
    public async Task<List<string>> Strings(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        await using var reader = await command.ExecuteReaderAsync();
        var values = new List<string>();
        while (await reader.ReadAsync()) values.Add(reader.GetString(0));
        return values;
    }

    public async Task Execute(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        await command.ExecuteNonQueryAsync();
    }
}
