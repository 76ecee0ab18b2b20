using System.Diagnostics;
using System.Text.Json.Nodes;
using Npgsql;

namespace Smtp.Server.Tests;

/// <summary>
/// The Ship API (013) started from its output folder in console mode as README starts it, on free
/// ports and the ship database stand-in (SHIPDB_PORT, 5433 by default), and 001 pointed at it. The
/// vessel's VES_SMTPPORT is set to a free port while 001 starts, so 001 must move there.
/// </summary>
public class ShipApiFixture : IAsyncLifetime
{
    private Process _shipApi;
    private string _folder;

    public SmtpServerProcess Smtp { get; private set; }
    public int SmtpPort { get; private set; }
    public string DatabaseConnectionString { get; } =
        $"Host=127.0.0.1;Port={Environment.GetEnvironmentVariable("SHIPDB_PORT") ?? "5433"};Database=shipdb;Username=g4vessel;Password=g4vessel";

    /// <summary>The size limit 001 runs with here.</summary>
    public const int MaxMessageSize = 64 * 1024;

    public async Task InitializeAsync()
    {
        var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
        var shipApiBin = Path.Combine(SmtpServerProcess.RepoRoot(), "013_IxdeTecShipAPI", "bin", configuration, "net10.0");
        _folder = Directory.CreateTempSubdirectory("ship-api-").FullName;
        var grpcPort = SmtpServerProcess.FreePort();
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(shipApiBin, "appsettings.json")))!;
        settings["Kestrel"]!["Endpoints"]!["Http"]!["Url"] = $"http://localhost:{SmtpServerProcess.FreePort()}";
        settings["Kestrel"]!["Endpoints"]!["Grpc"]!["Url"] = $"http://localhost:{grpcPort}";
        settings["OracleSettings"]!["Port"] = int.Parse(Environment.GetEnvironmentVariable("SHIPDB_PORT") ?? "5433");
        File.WriteAllText(Path.Combine(_folder, "appsettings.json"), settings.ToJsonString());
        await StartShipApi(shipApiBin, grpcPort);

        SmtpPort = SmtpServerProcess.FreePort();
        var keptPort = await Scalar<int>("SELECT VES_SMTPPORT FROM DV_VESSEL");
        await Execute("UPDATE DV_VESSEL SET VES_SMTPPORT = @port", ("port", SmtpPort));
        try
        {
            Smtp = new SmtpServerProcess(new()
            {
                ["ServiceAddressOptions__ShipApiGrpcAddress"] = $"http://localhost:{grpcPort}",
                ["ServiceAddressOptions__AccessClientAddress"] = $"http://localhost:{SmtpServerProcess.FreePort()}/",
                ["ServiceAddressOptions__AccessClientGrpcAddress"] = $"http://localhost:{SmtpServerProcess.FreePort()}",
                ["SmtpServerOptions__MaxMessageSize"] = MaxMessageSize.ToString(),
            });
            await Smtp.WaitForListening(SmtpPort, 90);
        }
        finally
        {
            await Execute("UPDATE DV_VESSEL SET VES_SMTPPORT = @port", ("port", keptPort));
        }
    }

    /// <summary>
    /// 013 binds fixed UDP ports (the service manager's and the gateway speed listener's) and stops when
    /// another 013 on this machine holds them; it is started again until it keeps running.
    /// </summary>
    private async Task StartShipApi(string shipApiBin, int grpcPort)
    {
        var until = DateTime.UtcNow.AddMinutes(5);
        while (true)
        {
            _shipApi = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(shipApiBin, "IxdeTec.Ship.API.dll")}\" -c")
            {
                WorkingDirectory = _folder, RedirectStandardOutput = true, RedirectStandardError = true
            });
            _shipApi.OutputDataReceived += (_, _) => { };
            _shipApi.ErrorDataReceived += (_, _) => { };
            _shipApi.BeginOutputReadLine();
            _shipApi.BeginErrorReadLine();
            for (var i = 0; i < 100 && !_shipApi.HasExited && !Listening(grpcPort); i++) await Task.Delay(300);
            await Task.Delay(3000);
            if (!_shipApi.HasExited && Listening(grpcPort)) return;
            if (!_shipApi.HasExited) _shipApi.Kill();
            if (DateTime.UtcNow > until) throw new TimeoutException("013 does not keep running");
            await Task.Delay(5000);
        }
    }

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

    public Task DisposeAsync()
    {
        Smtp?.Dispose();
        _shipApi.Kill();
        _shipApi.WaitForExit();
        Directory.Delete(_folder, true);
        return Task.CompletedTask;
    }

    public async Task<T> Scalar<T>(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionString);
        await connection.OpenAsync();
        await using var command = Command(connection, sql, parameters);
        return (T)Convert.ChangeType(await command.ExecuteScalarAsync(), typeof(T));
    }

    public async Task Execute(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionString);
        await connection.OpenAsync();
        await using var command = Command(connection, sql, parameters);
        await command.ExecuteNonQueryAsync();
    }

    private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, (string Name, object Value)[] parameters)
    {
        var command = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return command;
    }
}
