/*
 * Starts a private ship database cluster and points VES_SMTPPORT at a free port. It then starts
 * 013 with a rewritten settings file, and 001 against 013's gRPC port. SQL helpers work on that
 * cluster. The settings copy lives in a temporary folder used as 013's working directory. Disposal
 * stops 001 and 013 before the cluster they use, then deletes both folders.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Npgsql;

namespace Smtp.Server.Tests;

/// <summary>
/// The Ship API (013) started from its output folder in console mode as README starts it, on free
/// ports and a ship database cluster of its own (stubs/ShipDatabase/start.sh on a free port, so no
/// other suite sees its changes), and 001 pointed at it. The vessel's VES_SMTPPORT is set to a free
/// port first, so 001 must move there.
/// </summary>
public class ShipApiFixture : IAsyncLifetime
{
    private Process _shipApi;
    /// <summary>
    /// Created at construction; holds the rewritten appsettings.json and serves as 013's working
    /// directory.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("smtp-ship-api-").FullName;
    private readonly int _databasePort = TestRun.FreePort();
    private readonly string _databaseFolder = Path.Combine(Path.GetTempPath(), "smtp-shipdb-" + Guid.NewGuid().ToString("N")[..8]);

    public SmtpServerProcess Smtp { get; private set; }
    public int SmtpPort { get; private set; }
    public string DatabaseConnectionString =>
        $"Host=127.0.0.1;Port={_databasePort};Database=shipdb;Username=g4vessel;Password=g4vessel";

    /// <summary>The size limit 001 runs with here.</summary>
    public const int MaxMessageSize = 64 * 1024;

    public async Task InitializeAsync()
    {
        await TestRun.StartShipDatabase(_databasePort, _databaseFolder);
        SmtpPort = TestRun.FreePort();
        await Execute("UPDATE DV_VESSEL SET VES_SMTPPORT = @port", ("port", SmtpPort));

        // 013's own appsettings.json is read from its output folder. Both Kestrel URLs get free
        // ports and OracleSettings.Port gets this cluster's port. Only the gRPC port is kept,
        // since 001 talks to nothing else of 013.
        var shipApiBin = TestRun.ProgramFolder("013_IxdeTecShipAPI");
        var grpcPort = TestRun.FreePort();
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(shipApiBin, "appsettings.json")))!;
        settings["Kestrel"]!["Endpoints"]!["Http"]!["Url"] = $"http://localhost:{TestRun.FreePort()}";
        settings["Kestrel"]!["Endpoints"]!["Grpc"]!["Url"] = $"http://localhost:{grpcPort}";
        settings["OracleSettings"]!["Port"] = _databasePort;
        File.WriteAllText(Path.Combine(_folder, "appsettings.json"), settings.ToJsonString());
        await StartShipApi(shipApiBin, grpcPort);

        // The access client addresses point at free ports where nothing listens. 001 is given the
        // 64 KiB size limit that the mail tests check against.
        Smtp = new SmtpServerProcess(new()
        {
            ["ServiceAddressOptions__ShipApiGrpcAddress"] = $"http://localhost:{grpcPort}",
            ["ServiceAddressOptions__AccessClientAddress"] = $"http://localhost:{TestRun.FreePort()}/",
            ["ServiceAddressOptions__AccessClientGrpcAddress"] = $"http://localhost:{TestRun.FreePort()}",
            ["SmtpServerOptions__MaxMessageSize"] = MaxMessageSize.ToString(),
        });
        await Smtp.WaitForListening(SmtpPort, 90);
    }

    /// <summary>
    /// 013 binds fixed UDP ports (the service manager's and the gateway speed listener's) and stops when
    /// another 013 on this machine holds them; it is started again until it keeps running.
    /// </summary>
    private async Task StartShipApi(string shipApiBin, int grpcPort)
    {
        // The deadline is checked only after an attempt fails, so at least one start is always
        // tried.
        var until = DateTime.UtcNow.AddMinutes(5);
        while (true)
        {
            _shipApi = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(shipApiBin, "IxdeTec.Ship.API.dll")}\" -c")
            {
                WorkingDirectory = _folder, RedirectStandardOutput = true, RedirectStandardError = true
            });
            // Redirected output is drained by empty handlers so 013 does not stall on full pipes.
            _shipApi.OutputDataReceived += (_, _) => { };
            _shipApi.ErrorDataReceived += (_, _) => { };
            _shipApi.BeginOutputReadLine();
            _shipApi.BeginErrorReadLine();
            // Polls up to 100 times at 300 ms, about 30 seconds. It ends early once the gRPC port
            // accepts a connection or the process exits.
            for (var i = 0; i < 100 && !_shipApi.HasExited && !Listening(grpcPort); i++) await Task.Delay(300);
            // A further 3 seconds catch a 013 that opened its ports but then stopped on a UDP port
            // held by another 013.
            await Task.Delay(3000);
            if (!_shipApi.HasExited && Listening(grpcPort)) return;
            // A live process that never opened the gRPC port is killed before the next try, 5
            // seconds later.
            if (!_shipApi.HasExited) _shipApi.Kill();
            if (DateTime.UtcNow > until) throw new TimeoutException("013 does not keep running");
            await Task.Delay(5000);
        }
    }

    /// <summary>
    /// Returns true when a TCP connect to the port succeeds; the connection is closed at once. A
    /// refused connect raises SocketException and gives false.
    /// </summary>
    private static bool Listening(int port)
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient("127.0.0.1", port);
            return true;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }
    }

    public async Task DisposeAsync()
    {
        Smtp?.Dispose();
        if (_shipApi is { HasExited: false }) _shipApi.Kill();
        _shipApi?.WaitForExit();
        await TestRun.StopShipDatabase(_databaseFolder);
        Directory.Delete(_databaseFolder, true);
        Directory.Delete(_folder, true);
    }

    public async Task<T> Scalar<T>(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionString);
        await connection.OpenAsync();
        await using var command = Command(connection, sql, parameters);
        // Convert.ChangeType turns whatever type the column returns into T, for example a numeric
        // PEM_SIZE into long.
        return (T)Convert.ChangeType(await command.ExecuteScalarAsync(), typeof(T));
    }

    public async Task Execute(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionString);
        await connection.OpenAsync();
        await using var command = Command(connection, sql, parameters);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The caller owns and disposes the returned command; parameter types are inferred from the
    /// values.
    /// </summary>
    private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, (string Name, object Value)[] parameters)
    {
        var command = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return command;
    }
}
