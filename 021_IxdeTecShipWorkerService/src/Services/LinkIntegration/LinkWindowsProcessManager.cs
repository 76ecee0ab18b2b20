using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;
using IxdeTec.Ship.Common.Domain.Queries;
using IxdeTec.Ship.Common.Mediation;
using IxdeTec.Ship.Worker.Service.Domain.LinkIntegration.Queries;
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace IxdeTec.Ship.Worker.Service.Services.LinkIntegration;

/// <summary>
/// Manages the lifecycle of LanvoTec Link on Windows.
///
/// Installing and updating Link use the Link installer, while starting Link starts
/// the "GarratoLanvoTec" Windows service.
/// </summary>
public class LinkWindowsProcessManager : ILinkWindowsProcessManager
{
    /// <summary>
    /// How long the installer is given to finish before it is considered stuck and stopped.
    /// </summary>
    public static readonly TimeSpan InstallerTimeout = TimeSpan.FromMinutes(30);
    
    private static readonly LinkProcessResult NotWindows =
        LinkProcessResult.Failed("Link can only be started, installed or updated on Windows");
    
    const string LinkWindowsServiceName = "GarratoLanvoTec";
    
    const string LinkUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GarratoLanvoTec_is1";
    const string LinkWow6432NodeUninstallKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\GarratoLanvoTec_is1";

    private readonly IDispatcher dispatcher;
    private readonly IMediator mediator;
    private readonly ILogger<LinkWindowsProcessManager> logger;

    public LinkWindowsProcessManager(IDispatcher _dispatcher, IMediator _mediator, ILogger<LinkWindowsProcessManager> _logger)
    {
        dispatcher = _dispatcher;
        mediator = _mediator;
        logger = _logger;
    }

    /// <summary>
    /// Starts Link, by starting the "GarratoLanvoTec" Windows service if Link is already installed on the machine,
    /// otherwise by installing it with the Link installer.
    /// </summary>
    public async Task<LinkProcessResult> StartOrInstallLinkAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Returns the shared failed result without touching the registry or services, which
            // exist only on Windows.
            return NotWindows;
        }

        if (IsLinkInstalled())
        {
            return await StartLink(cancellationToken);
        }

        return await RunInstaller(install: true, cancellationToken);
    }

    /// <summary>
    /// Updates Link, by running the Link installer.
    /// </summary>
    public Task<LinkProcessResult> UpdateLinkAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult(NotWindows);
        }

        return RunInstaller(install: false, cancellationToken);
    }

    /// <summary>
    /// Installs or updates Link with the Link installer, which is in the Installers folder of the data directory.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task<LinkProcessResult> RunInstaller(bool install, CancellationToken cancellationToken)
    {
        var action = install ? "Installing" : "Updating";
        logger.LogInformation("[{Service}] {Action} Link", nameof(LinkWindowsProcessManager), action);

        try
        {
            var dataDir = await GetDataDir(cancellationToken);

            var server = await dispatcher.Send(new GetLinkInstallerServerQuery(), cancellationToken);

            // The data directory always ends with a backslash (see GetDataDir), so appending the
            // file name directly gives a path inside it, e.g. "C:\Data\" gives
            // "C:\Data\InstallPlatform.log".
            var arguments = $@"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=""{dataDir.FullName}InstallPlatform.log""";

            if (install)
            {
                // DirectoryInfo.Parent of "C:\Data\" is "C:\", so the install goes to
                // "C:\LanvoTec.Client"; only a root data directory falls back to "Services"
                // inside it.
                var servicesDir = Path.Combine(
                    dataDir.Parent?.FullName ?? Path.Combine(dataDir.FullName, "Services"), "LanvoTec.Client");
                arguments += $@" /DIR=""{servicesDir}""";
            }

            if (server is not null)
            {
                arguments += $@" /SERVER=""{server}""";
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(dataDir.FullName, "Installers", "GarratoLanvoTecInstaller.exe"),
                Arguments = arguments,
            };

            // The null-forgiving operator assumes Process.Start returns a process; any exception
            // here is turned into a failed result by the catch below.
            using var installer = Process.Start(startInfo)!;

            if (!await WaitForExitOrKill(installer, InstallerTimeout, cancellationToken))
            {
                logger.LogWarning(
                    "[{Service}] {Action} Link did not finish within {InstallerTimeout}, stopped the installer",
                    nameof(LinkWindowsProcessManager), action, InstallerTimeout);

                return LinkProcessResult.Failed(
                    $"{action} Link failed, the installer did not finish within {InstallerTimeout.TotalMinutes} minutes and was stopped");
            }

            if (installer.ExitCode == 0)
            {
                return LinkProcessResult.Success;
            }

            logger.LogWarning(
                "[{Service}] {Action} Link failed, ExitCode: {ExitCode}",
                nameof(LinkWindowsProcessManager), action, installer.ExitCode);

            return LinkProcessResult.Failed($"{action} Link failed, the installer exited with code {installer.ExitCode}");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogWarning(e, "[{Service}] {Action} Link failed", nameof(LinkWindowsProcessManager), action);

            return LinkProcessResult.Failed($"{action} Link failed: {e.Message}");
        }
    }

    /// <summary>
    /// Waits for the installer to finish, for at most <paramref name="timeout"/>. An installer that is still running
    /// after that is stopped.
    /// </summary>
    /// <returns> <c>true</c> if the installer finished, <c>false</c> if it was stopped because it did not finish in time. </returns>
    internal async Task<bool> WaitForExitOrKill(Process process, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Linked so that either the caller's token or the timeout ends the wait; CancelAfter only
        // affects this linked source, not the caller's token.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);

        try
        {
            await process.WaitForExitAsync(timeoutSource.Token);
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The whole tree is stopped because the installer may have started child processes
                // that would otherwise keep running.
                process.Kill(entireProcessTree: true);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "[{Service}] Could not stop the process, ProcessId: {ProcessId}",
                    nameof(LinkWindowsProcessManager), process.Id);
            }

            // Returned even when Kill failed, so the caller reports a timeout either way.
            return false;
        }
    }

    /// <summary>
    /// Starts Link by starting the "GarratoLanvoTec" Windows service.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private Task<LinkProcessResult> StartLink(CancellationToken cancellationToken)
        => StartService(LinkWindowsServiceName, cancellationToken);

    /// <summary>
    /// Starts a Windows service and waits for it to be running, retrying while it is stopped or stopping.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal async Task<LinkProcessResult> StartService(string serviceName, CancellationToken cancellationToken)
    {
        logger.LogInformation("[{Service}] Starting Link, ServiceName: {ServiceName}", nameof(LinkWindowsProcessManager), serviceName);

        try
        {
            using var service = new ServiceController(serviceName);

            if (service.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)
            {
                service.Start();

                // Waits 1+2+3+4+5 = 15 seconds at most in total, stopping early once the status
                // leaves Stopped and StopPending.
                for (var attempt = 1; attempt <= 5 && service.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending; attempt++)
                {
                    await Task.Delay(TimeSpan.FromSeconds(attempt), cancellationToken);
                    // ServiceController caches Status; without Refresh the loop would keep seeing
                    // the state read before Start.
                    service.Refresh();
                }
            }

            // StartPending counts as success so that a slow service is not reported as failed.
            if (service.Status is ServiceControllerStatus.StartPending or ServiceControllerStatus.Running)
            {
                return LinkProcessResult.Success;
            }

            logger.LogWarning("[{Service}] Could not start Link, Status: {Status}",
                nameof(LinkWindowsProcessManager), service.Status);

            return LinkProcessResult.Failed($"Could not start the {serviceName} service, it is {service.Status}");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogWarning(e, "[{Service}] Could not start Link", nameof(LinkWindowsProcessManager));

            // GetBaseException gives the innermost message, e.g. the Win32 error behind an
            // InvalidOperationException.
            return LinkProcessResult.Failed($"Could not start the {serviceName} service: {e.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Link is installed when its uninstall registry key exists and its Windows service is registered on the machine.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool IsLinkInstalled()
    {
        // The 64-bit key is tried first, then the WOW6432Node key, which a 32-bit installer writes
        // to on 64-bit Windows.
        using var uninstallKey = Registry.LocalMachine.OpenSubKey(LinkUninstallKey)
                                 ?? Registry.LocalMachine.OpenSubKey(LinkWow6432NodeUninstallKey);

        // Both checks are needed: a leftover uninstall key without the service would make
        // StartService fail instead of reinstalling.
        return uninstallKey is not null &&
               ServiceController.GetServices().Any(service => service.ServiceName == LinkWindowsServiceName);
    }

    /// <summary>
    /// Reads the data directory and returns it with a trailing backslash; throws when none is
    /// configured, which RunInstaller turns into a failed result.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task<DirectoryInfo> GetDataDir(CancellationToken cancellationToken)
    {
        var dataDir = await mediator.Send(new GetDataDirQuery(), cancellationToken);

        var dir = dataDir ?? throw new InvalidOperationException("DataDir is not specified in registry");

        return new DirectoryInfo(dir.EndsWith('\\') ? dir : $@"{dir}\");
    }
}
