/*
 * Starts the built MireRa.dll and LanvoTec.DesktopNotification.Startup.dll with dotnet and checks
 * only the exit codes their argument and platform checks return.
 */
using System.Diagnostics;
using Xunit;

namespace MireRa.Tests;

/// <summary>011 and 018 as README starts them; both need Windows past their first checks.</summary>
public class SmallProgramTests
{
    private static int Run(string program, params string[] args)
    {
        // ArgumentList passes each argument as it is, without quoting.
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, program) } };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public void MireRa_ArgumentChecks_GiveTheirExitCodes()
    {
        // GetTempFileName creates an empty file to use as the list argument. Both "start" and
        // "STOP" get past the check that gives 2.
        var emptyList = Path.GetTempFileName();
        Assert.Equal(1, Run("MireRa.dll"));
        Assert.Equal(2, Run("MireRa.dll", "restart"));
        Assert.Equal(3, Run("MireRa.dll", "start", emptyList));
        Assert.Equal(3, Run("MireRa.dll", "STOP", emptyList));
    }

    [Fact]
    public void DesktopNotificationStartup_ReturnsThreeOffWindows()
    {
        Assert.Equal(3, Run("LanvoTec.DesktopNotification.Startup.dll"));
    }
}
