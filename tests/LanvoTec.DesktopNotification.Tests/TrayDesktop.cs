using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using LanvoTec.Client.API.Tests;

namespace LanvoTec.DesktopNotification.Tests;

/// <summary>
/// 027 with the cloud stand-in, and an X desktop as README starts it: Xvfb on a free display with
/// trayer as the system tray.
/// </summary>
public class TrayDesktop : IAsyncLifetime
{
    private Process _xvfb;
    private Process _tray;

    public ClientApiFixture Api { get; } = new();
    public string Display { get; private set; }

    public async Task InitializeAsync()
    {
        await Api.InitializeAsync();
        // -displayfd 1: Xvfb takes the first free display and writes its number on stdout.
        _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 640x480x24 -nolisten tcp") { RedirectStandardOutput = true, RedirectStandardError = true });
        // Stderr is drained in the background so that a full pipe cannot stall Xvfb, while stdout
        // is read directly for the display number.
        _xvfb.BeginErrorReadLine();
        // A written line "99" becomes ":99".
        Display = ":" + (await _xvfb.StandardOutput.ReadLineAsync())!.Trim();
        var tray = new ProcessStartInfo("trayer", "--edge top --align left --widthtype pixel --width 120 --heighttype pixel --height 24") { RedirectStandardError = true };
        tray.Environment["DISPLAY"] = Display;
        _tray = Process.Start(tray)!;
        _tray.BeginErrorReadLine();
        // Setup finishes only after the panel window appears in the root window tree.
        await ClientApiFixture.WaitFor(async () => (await X("xwininfo", "-root -tree")).Contains("\"panel\""));
    }

    public async Task DisposeAsync()
    {
        // The tray is killed before the X server it runs on.
        foreach (var process in new[] { _tray, _xvfb })
        {
            process.Kill();
            await process.WaitForExitAsync();
        }
        await Api.DisposeAsync();
    }

    /// <summary>Runs an X client on the desktop and gives back what it printed.</summary>
    public async Task<string> X(string program, string arguments)
    {
        var start = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true };
        start.Environment["DISPLAY"] = Display;
        using var process = Process.Start(start)!;
        // All output is read before waiting for exit, so a child that prints a lot cannot block on
        // a full pipe.
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return output;
    }

    /// <summary>The windows the tray holds: icons docked in its sockets, nested under the panel.</summary>
    public async Task<int> TrayIcons()
    {
        var lines = (await X("xwininfo", "-root -tree")).Split('\n');
        var panel = Array.FindIndex(lines, l => l.Contains("\"panel\": (\"panel\" \"trayer\")"));
        var depth = Indent(lines[panel]);
        // xwininfo indents each level of the tree. This takes the lines after the panel line until
        // one is no deeper than the panel, and counts the window lines (leading spaces, then 0x)
        // that sit at least 6 columns deeper. With the panel at indent 5, lines at indent 11 or
        // more are counted.
        return lines.Skip(panel + 1).TakeWhile(l => Indent(l) > depth).Count(l => Indent(l) >= depth + 6 && Regex.IsMatch(l, @"^\s+0x"));
    }

    /// <summary>
    /// Counts the leading whitespace of a line.
    /// </summary>
    private static int Indent(string line) => line.Length - line.TrimStart().Length;

    /// <summary>Starts 007 under Mono from a copy of its build folder, with 027 as its ShipClientUrl.</summary>
    public async Task<TrayApp> StartTrayApp()
    {
        var build = TestRun.ProgramFolder("007_LanvoTecDesktopNotification", "net48");
        // Each start gets a fresh temp copy, so anything the program writes into its working
        // folder does not carry over to the next test.
        var folder = Directory.CreateTempSubdirectory("desktop-notification-").FullName;
        foreach (var file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(folder, Path.GetRelativePath(build, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // The copy is the working directory, so the icons folder checked in the toast lines is
        // resolved under it.
        var start = new ProcessStartInfo("mono", "LanvoTec.DesktopNotification.exe") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["DISPLAY"] = Display;
        // Drops the trailing slash that ApiUrl may end with.
        start.Environment["ShipClientUrl"] = Api.ApiUrl.TrimEnd('/');
        var app = new TrayApp(Process.Start(start)!, folder);
        // Returns only after the program logs that it has connected.
        await app.WaitFor("Connection to LanvoTec Client established");
        return app;
    }
}

public sealed class TrayApp : IAsyncDisposable
{
    public Process Process { get; }
    public string Folder { get; }
    public ConcurrentQueue<string> Output { get; } = new();

    public TrayApp(Process process, string folder)
    {
        Process = process;
        Folder = folder;
        // Both streams feed one queue, so WaitFor sees lines from either one. A null Data marks
        // the end of a stream and is skipped.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public async Task<string> WaitFor(string text, int count = 1)
    {
        await ClientApiFixture.WaitFor(() => Task.FromResult(Output.Count(l => l.Contains(text)) >= count), 60);
        // Lines are chosen by occurrence: with a count of 2, the second matching line in arrival
        // order is returned.
        return Output.Where(l => l.Contains(text)).ElementAt(count - 1);
    }

    public async ValueTask DisposeAsync()
    {
        // The Exit test may already have ended the process, so Kill runs only while it is still
        // running.
        if (!Process.HasExited)
        {
            Process.Kill();
            await Process.WaitForExitAsync();
        }
        Directory.Delete(Folder, true);
    }
}
