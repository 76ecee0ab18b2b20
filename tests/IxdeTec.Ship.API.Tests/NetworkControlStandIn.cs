using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace IxdeTec.Ship.API.Tests;

/// <summary>
/// stubs/NetworkControl started the way README starts it, on the ship database the tests use. The ship
/// API finds it on 127.0.0.1:4559 (the port is fixed in code; the database's DUA_DUACOREIPADR names the host).
/// </summary>
public class NetworkControlStandIn : IAsyncLifetime
{
    private Process _process;

    public async Task InitializeAsync()
    {
        var start = new ProcessStartInfo("dotnet", "NetworkControl.dll")
        {
            WorkingDirectory = TestRun.ProgramFolder("stubs/NetworkControl"),
            RedirectStandardOutput = true
        };
        start.Environment["SHIPDB_PORT"] = ShipApiFixture.DatabasePort;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        await ShipApiFixture.WaitFor(async () => (await Send("ListGateways")).StartsWith("OK"));
    }

    public Task DisposeAsync()
    {
        _process?.Kill();
        _process?.WaitForExit();
        return Task.CompletedTask;
    }

    /// <summary>One command on the stand-in's line protocol; the whole reply.</summary>
    public static async Task<string> Send(string command)
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", 4559);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(command + "\r\n"));
        var buffer = new byte[4096];
        var read = await stream.ReadAsync(buffer);
        return Encoding.UTF8.GetString(buffer, 0, read);
    }
}
