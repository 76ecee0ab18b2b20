using System.Net;
using System.Net.Sockets;

namespace Tests.Shared;

/// <summary>
/// What the test projects that start the repository's programs share (tests/Directory.Build.props
/// compiles it into each): a free loopback port, the repository's folders, and waiting for a
/// condition.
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
}
