/*
 * Runs the updater's Program.Main with a status file, an installer and a log path, then reads back
 * the UpdateState that Main wrote into the same status file. Each installer is a small shell
 * script that records its arguments and exits with a chosen code, so success, failure and a
 * missing installer can each be checked.
 */
using LanvoTec.Data.Common;
using LanvoTec.Data.Common.Json;
using Xunit;

namespace LanvoTec.Updater.Tests;

public class UpdaterTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a temporary folder of its own.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("updater").FullName;

    /// <summary>Writes the status file as 027's UpdateService leaves it before starting the updater.</summary>
    private string StatusFile()
    {
        var path = Path.Combine(_folder, "UpdateStatus.Json");
        File.WriteAllText(path, "{\"UpdateStatus\":0,\"ServiceName\":\"LanvoTec.Client\",\"Version\":\"5.2.0\",\"ExitCode\":0,\"Error\":\"\"}");
        return path;
    }

    private string Installer(int exitCode)
    {
        var path = Path.Combine(_folder, $"installer{exitCode}.sh");
        // The script writes the arguments it was given to args.txt and exits with the requested
        // code, which is what Main reports as the outcome.
        File.WriteAllText(path, $"#!/bin/sh\necho \"$@\" > \"{_folder}/args.txt\"\nexit {exitCode}\n");
        // Without the execute bit the script could not be started directly as the installer.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private UpdateState Run(string installer)
    {
        var status = StatusFile();
        Program.Main(new[] { status, installer, Path.Combine(_folder, "install.log") }).GetAwaiter().GetResult();
        return new JsonSerializer().Deserialize<UpdateState>(File.ReadAllText(status));
    }

    [Fact]
    public void InstallerRunsSilently_AndItsOutcomeIsWrittenAsTheStatus027Reads()
    {
        var state = Run(Installer(0));
        Assert.Equal(UpdateStateEnum.Success, state.UpdateStatus);
        Assert.Null(state.Error);
        Assert.Equal($"/verysilent /suppressmsgboxes /norestart /LOG={_folder}/install.log", File.ReadAllText(Path.Combine(_folder, "args.txt")).Trim());

        // Run writes the status file back to its starting content first, so this second run does
        // not start from the first run's result.
        state = Run(Installer(5));
        Assert.Equal(UpdateStateEnum.Failed, state.UpdateStatus);
        Assert.Equal(5, state.ExitCode);
    }

    [Fact]
    public void MissingInstaller_IsRecordedAsFailedWithExitCode1AndTheError()
    {
        var state = Run(Path.Combine(_folder, "no-such-installer"));
        Assert.Equal(UpdateStateEnum.Failed, state.UpdateStatus);
        Assert.Equal(1, state.ExitCode);
        Assert.False(string.IsNullOrEmpty(state.Error));
        Assert.NotEqual(UpdateStateEnum.NotInitialized, state.UpdateStatus);
    }
}
