/*
 * Installs, updates or starts the link's Windows service. StartOrInstallLinkAsync checks the
 * uninstall registry keys and the service list, then either runs the installer silently or starts
 * the existing service, while UpdateLinkAsync reruns the installer. The installer path comes from
 * the DataDir registry value, and the environment resolved from host IPs decides whether a /SERVER
 * argument is appended. Each operation returns its fixed error message with either outcome, so
 * only the flag tells success.
 */
using System.Runtime.InteropServices;
using IxdeTec.Transmission.Client.Services.Environment;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Transmission.Client.Services.Link.LinkWindowsProcessManager;

public class LinkWindowsProcessManager : ILinkWindowsProcessManager
{
    private const string _lanvoTecWindowsServiceName = "GarratoLanvoTec";

    private readonly IEnvironmentResolver _environmentResolver;
    private readonly ILogger<LinkWindowsProcessManager> _logger;

    public LinkWindowsProcessManager(
        IEnvironmentResolver environmentResolver,
        ILogger<LinkWindowsProcessManager> logger)
    {
        _environmentResolver = environmentResolver;
        _logger = logger;
    }

    public Task<(bool Succeeded, string ErrorMessage)> StartOrInstallLinkAsync()
    {
        // Off Windows IsLinkInstalled reports false, so control goes to InstallLink, where the
        // registry lookup throws and the result is a failure.
        if (!IsLinkInstalled())
        {
            return InstallLink();
        }

        return StartLink();
    }

    public async Task<(bool Succeeded, string ErrorMessage)> UpdateLinkAsync()
    {
        _logger.LogInformation("[{ClassName}] Updating Link.", nameof(LinkWindowsProcessManager));

        // The server argument is resolved before the try block, so an error from the environment
        // lookup propagates instead of being returned as a failure.
        var serverPart = await ServerPart();

        var succeeded = true;
        try
        {
            var windowsRegistryDataDir = GetRegistryDataDir();

            /* The GarratoLanvoTec process "inherits" any arguments that are passed to the process,
               while still allowing the GarratoLanvoTecInstaller command line options.
               See https://jrsoftware.org/ishelp/index.php?topic=setupcmdline */
            var installProcessInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = LinkInstallerAbsolutePath(windowsRegistryDataDir.FullName),
                Arguments = $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"{windowsRegistryDataDir.FullName}InstallPlatform.log\" {serverPart}"
            };
            // Waiting for exit ties the result to the end of the installer run; the exit code is
            // not read, so only a missing data directory or a failed launch yields false.
            await System.Diagnostics.Process.Start(installProcessInfo)!.WaitForExitAsync();
        }
        catch (Exception e)
        {
            _logger.LogWarning("[{ClassName}] Updating Link failed, exception message: {ExceptionMessage}", nameof(LinkWindowsProcessManager), e.Message);
            succeeded = false;
        }

        return (succeeded, "Updating Link failed.");
    }

    private async Task<(bool Succeeded, string ErrorMessage)> InstallLink()
    {
        _logger.LogInformation("[{ClassName}] Installing Link.", nameof(LinkWindowsProcessManager));

        var serverPart = await ServerPart();

        var succeeded = true;
        try
        {
            // With a data dir of D:\DGS\Data\, the /DIR target is D:\DGS\LanvoTec.Client; at a
            // drive root, where Parent is null, it becomes D:\Services\LanvoTec.Client.
            var windowsRegistryDataDir = GetRegistryDataDir();

            /* The GarratoLanvoTec process will inherit any arguments that are passed to the process. */
            var installProcessInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = LinkInstallerAbsolutePath(windowsRegistryDataDir.FullName),
                Arguments = $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /DIR=\"{Path.Combine(windowsRegistryDataDir.Parent?.FullName ?? Path.Combine(windowsRegistryDataDir.FullName, "Services"), "LanvoTec.Client")}\" /LOG=\"{windowsRegistryDataDir}InstallPlatform.log\" {serverPart}"
            };
            await System.Diagnostics.Process.Start(installProcessInfo)!.WaitForExitAsync();
        }
        catch (Exception e)
        {
            _logger.LogWarning("[{ClassName}] Updating Link failed, exception message: {ExceptionMessage}", nameof(LinkWindowsProcessManager), e.Message);
            succeeded = false;
        }

        return (succeeded, "Installing Link failed.");
    }

    private async Task<(bool Succeeded, string ErrorMessage)> StartLink()
    {
        _logger.LogInformation("[{ClassName}] Starting Link.", nameof(LinkWindowsProcessManager));

        // This runs only after IsLinkInstalled found the service, so a match is expected; if the
        // service disappeared in between, First throws.
        var linkService = System.ServiceProcess.ServiceController.GetServices().First(service => service.ServiceName == _lanvoTecWindowsServiceName);
        if (linkService.Status == System.ServiceProcess.ServiceControllerStatus.Stopped ||
            linkService.Status == System.ServiceProcess.ServiceControllerStatus.StopPending)
        {
            linkService.Start();

            // Polls at most five times with delays of 1, 2, 3, 4 and 5 seconds, about 15 seconds
            // in all, refreshing the status after each wait and stopping early once the service
            // leaves the stopped states.
            var counter = 1;
            while ((linkService.Status == System.ServiceProcess.ServiceControllerStatus.Stopped ||
                    linkService.Status == System.ServiceProcess.ServiceControllerStatus.StopPending) &&
                counter <= 5)
            {
                await Task.Delay(1000 * counter++);
                linkService.Refresh();
            }
        }

        // StartPending counts as success, so a service still starting after the polling window is
        // reported as started; a service in any other state skips the start and is judged by its
        // current status.
        return (
            Succeeded: linkService.Status == System.ServiceProcess.ServiceControllerStatus.Running ||
                       linkService.Status == System.ServiceProcess.ServiceControllerStatus.StartPending,
            ErrorMessage: "Could not start Link."
        );
    }

    private DirectoryInfo GetRegistryDataDir()
    {
        // The registry is read only on Windows; elsewhere the value counts as missing and the
        // method throws.
        var windowsDataDir = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARRATO\DGS\", "DataDir", null)?.ToString()
            : null;

        if (windowsDataDir is null)
        {
            _logger.LogError("[{ClassName}] {ErrorMessage}", nameof(LinkWindowsProcessManager), "DataDir is not specified in registry");
            throw new Exception("DataDir is not specified in registry");
        }

        // A trailing backslash is added so callers can append file names directly, e.g. D:\DGS
        // becomes D:\DGS\ and the installer path D:\DGS\Installers\GarratoLanvoTecInstaller.exe.
        return new DirectoryInfo(windowsDataDir.EndsWith("\\") ? windowsDataDir : windowsDataDir + "\\");
    }

    private async Task<string> ServerPart()
    {     
        var environment = await _environmentResolver.ResolveAsync();
        // Prod passes no /SERVER argument, Dev and Qa each pass their own server address, and an
        // undefined enum value throws ArgumentOutOfRangeException.
        var serverPart = environment switch
        {
            DomainEntities.Environment.Environment.Dev => $"/SERVER=\"https://apps-dev.platform.example\"",
            DomainEntities.Environment.Environment.Qa => $"/SERVER=\"https://apps-qa.platform.example\"",
            DomainEntities.Environment.Environment.Prod => string.Empty,
            _ => throw new ArgumentOutOfRangeException(
                "Given environment enum value does not exist")
        };
        return serverPart;
    }

    private static bool IsLinkInstalled()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return false;
        }

        // Both an uninstall registry entry and a registered service are required; if either is
        // absent, the installer runs.
        return IsLinkInWindowsRegistry() && LinkExistsAsWindowsService();
    }

    private static bool IsLinkInWindowsRegistry()
    {
        const string keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GarratoLanvoTec_is1";
        // Both keys are opened under LocalMachine, and the WOW6432Node path is tried only when the
        // first key is absent.
        using var currentVersionKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);

        /* If the application is installed for the current user, the registry location is usually in
           CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\. */
        if (currentVersionKey is not null)
        {
            return true;
        }

        /* If the program is installed for "ALL_USERS", the registry location can be found in
           SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\<App-id>. */
        const string altKeyPath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\GarratoLanvoTec_is1";
        using var allUsersKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(altKeyPath);

        return allUsersKey is not null;
    }

    private static bool LinkExistsAsWindowsService()
    {
        return System.ServiceProcess.ServiceController.GetServices().FirstOrDefault(service =>
            service.ServiceName == _lanvoTecWindowsServiceName) is not null;
    }

    private static string LinkInstallerAbsolutePath(string dataDirAbsolutePath)
    {
        return $@"{dataDirAbsolutePath}Installers\GarratoLanvoTecInstaller.exe";
    }
}
