using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Tests.Shared;

/// <summary>
/// What the test projects that start the repository's programs share (tests/Directory.Build.props
/// compiles it into each): a free loopback port, the repository's folders, waiting for a
/// condition, and a ship database cluster of a test's own.
/// </summary>
public static class TestRun
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Program.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>The configuration of this test build (Debug, Release).</summary>
    public static string Configuration => Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));

    /// <summary>The build folder of a program of the repository, in the configuration of this test build.</summary>
    public static string ProgramFolder(string folder, string framework = "net10.0") =>
        Path.Combine(RepoRoot(), folder, "bin", Configuration, framework);

    /// <summary>
    /// Asks the condition again until it holds; an exception counts as not yet (unless
    /// <paramref name="retry"/> says otherwise) and is thrown once the time is up.
    /// </summary>
    public static async Task WaitFor(Func<Task<bool>> condition, int seconds, Func<Exception, bool> retry = null)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            try
            {
                if (await condition()) return;
            }
            catch (Exception e) when ((retry == null || retry(e)) && DateTime.UtcNow < until)
            {
            }
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met in " + seconds + " s");
            await Task.Delay(200);
        }
    }

    /// <summary>Runs a program to its end; a non-zero exit throws with what it wrote to stderr.</summary>
    public static async Task Run(string file, string arguments, params (string, string)[] environment)
    {
        var start = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in environment) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new Exception($"{file} {arguments}: {await error}");
    }

    /// <summary>A ship database cluster of its own (stubs/ShipDatabase/start.sh) in the folder, on the port.</summary>
    public static Task StartShipDatabase(int port, string folder) =>
        Run("bash", Path.Combine(RepoRoot(), "stubs", "ShipDatabase", "start.sh"), ("SHIPDB_PORT", port.ToString()), ("SHIPDB_DIR", folder));

    public static Task StopShipDatabase(string folder) =>
        Run("bash", $"-c \"{(Environment.UserName == "root" ? "runuser -u postgres -- " : "")}/usr/lib/postgresql/15/bin/pg_ctl -D {folder} stop -m immediate\"");
}
