/*
 * Runs a background loop that, every 30 seconds, reads the stored installation record and reports
 * OS details, service and dependency versions, and an RSA public key to a remote report service.
 * It keeps looping until all four are done. Every helper resolves its services from one scope that
 * the constructor creates. Each pass refreshes the saved OS info first. The version reports are
 * retried until they return true. The runtime report and the public key are each sent once and
 * then flagged both in the repository and on the in-memory entity. An exception in a pass is
 * logged, and the loop tries again.
 */
using LanvoTec.Client.API.Repositories;
using LanvoTec.Client.API.Services.Base;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.HostedServices
{
    public class RuntimeInformationService : BackgroundService
    {
        private readonly ILogger<RuntimeInformationService> _logger;
        private readonly IServiceProvider _serviceProvider;

        public RuntimeInformationService(ILogger<RuntimeInformationService> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            // The scope is created once and kept for the service's whole lifetime, so every scoped
            // service resolved later is the same instance on every pass.
            _serviceProvider = serviceProvider.CreateScope().ServiceProvider;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Yielding lets the host continue starting up instead of waiting for the synchronous
            // part of this method.
            await Task.Yield();
            _logger.LogInformation("Starting os/framework reporting background service.");
            // The loop ends only when all four flags are true; each one starts false on every
            // process start.
            bool runtimeInfoReported = false;
            bool versionReported = false;
            bool publicKeyReported = false;
            bool dependencyVersionReported = false;

            do
            {
                // The delay also runs before the first attempt. It sits outside the try, so
                // cancelling stoppingToken throws out of ExecuteAsync and stops the loop.
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);

                try
                {

                    var installationRepository = _serviceProvider.GetService<InstallationRepository>();
                    var runtimeInfoService = _serviceProvider.GetService<IRuntimeInfoService>();

                    var installationInfo = await installationRepository.GetInstallation();
                    if (installationInfo == null)
                    {
                        _logger.LogDebug("Installation is not initialized. Unable to report os/runtime and version information. Waiting 30 seconds before retrying.");
                        // In a do-while, continue jumps to the condition; the flags are still
                        // false there, so the loop waits and retries.
                        continue;
                    }

                    // Runs on every pass, even after the runtime report has been sent, so OS
                    // changes are still saved.
                    var osInfo = await SaveRunTimeInformation(installationRepository, installationInfo, runtimeInfoService);


                    if (!versionReported)
                    {
                        versionReported = await ReportServiceVersion();
                    }

                    if (!dependencyVersionReported)
                    {
                        dependencyVersionReported = await ReportDependencyVersion();
                    }

                    // The report is sent before the flag is stored; if sending throws, the flag
                    // stays false and the report is retried next pass.
                    if (!installationInfo.RuntimeReported)
                    {
                        await ReportRuntimeInformation(installationInfo, osInfo);
                        await installationRepository.SetRuntimeReported();
                        // Updating the entity in memory matters because runtimeInfoReported is
                        // copied from it further down in this pass.
                        installationInfo.RuntimeReported = true;
                    }

                    string publicKey = installationInfo.PublicKey;

                    // New keys are generated if either key is missing. publicKey then holds the
                    // new key, so the send below uses it rather than the stored value.
                    if (installationInfo.PublicKey == null || installationInfo.PrivateKey == null)
                    {
                        var (privateKey, pubKey)=  Infrastructure.Utils.CryptographyUtils.GenerateRSAKeys(2048);
                        publicKey = pubKey;
                        await installationRepository.SetKeys(publicKey, privateKey);
                    }

                    if (!installationInfo.PublicKeySentToServer)
                    {
                        await SendPublicKeyToServer(publicKey);
                        await installationRepository.SetPublicKeySentToServer();
                        installationInfo.PublicKeySentToServer = true;
                    }

                    // These copies run only if the pass gets this far, so an exception earlier
                    // leaves both flags as they were.
                    publicKeyReported = installationInfo.PublicKeySentToServer;
                    runtimeInfoReported = installationInfo.RuntimeReported;

                }
                catch (Exception e)
                {
                    // Only the exception message is logged, not the stack trace.
                    _logger.LogWarning("Unable to report os/runtime and version informaton to shore. Error: {error}. Waiting 30 seconds before retrying.", e.Message);
                }

            }
            while (!runtimeInfoReported || !versionReported || !publicKeyReported || !dependencyVersionReported);
            _logger.LogInformation("Os/framework and version reporting background service completed.");
        }
        private async Task SendPublicKeyToServer(string publicKey)
        {
            var runtimeReportService = _serviceProvider.GetService<IRuntimeInformationShoreReportService>();
            await runtimeReportService.SendPublicKey(publicKey);
        }

        /// <summary>
        /// Sends the installation identity with the four OS fields; the returned true is not read
        /// by the caller.
        /// </summary>
        private async Task<bool> ReportRuntimeInformation(Infrastructure.Entities.Installation installation, OsInfo osInfo)
        {
            var runtimeReportService = _serviceProvider.GetService<IRuntimeInformationShoreReportService>();
            await runtimeReportService.ReportOsInformation(installation.Identity,
                                                           osInfo.Type,
                                                           osInfo.Arch,
                                                           osInfo.Description,
                                                           osInfo.ProductName);

            return true;
        }

        /// <summary>
        /// Saves the current OS info when the runtime has never been reported or when any of type,
        /// description, arch or product name differs from the stored values. For example, on a
        /// first run RuntimeReported is false, so the info is saved and "has changed" is logged
        /// even though nothing changed. The trim is applied only to the log message; the comparison
        /// uses the untrimmed description.
        /// </summary>
        private async Task<OsInfo> SaveRunTimeInformation(InstallationRepository installationRepository, Infrastructure.Entities.Installation installation, IRuntimeInfoService runtimeInfoService)
        {
            var osInfo = runtimeInfoService.GetOperatingSystemInfo(_logger);
            _logger.LogInformation("System is running {osType}/{osArch} ({osDescription})", osInfo.Type, osInfo.Arch, osInfo.Description.Trim());
            if (!installation.RuntimeReported ||
                osInfo.Type != installation.OsType ||
                osInfo.Description != installation.OsDescription ||
                osInfo.Arch != installation.OsArch ||
                osInfo.ProductName != installation.OsProductName)
            {
                _logger.LogInformation("Operating system has changed.");
                await installationRepository.UpdateRuntimeOsInformation(osInfo.Type, osInfo.Description, osInfo.Arch, osInfo.ProductName);
            }
            else
            {
                _logger.LogInformation("Operating system info is unchanged");
            }

            return osInfo;
        }

        /// <summary>
        /// Returns false when the version cannot be read, so the caller retries on a later pass.
        /// The client version is the ProductVersion of the executing assembly's file.
        /// </summary>
        private async Task<bool> ReportServiceVersion()
        {
            var lanvoTecVersionService = _serviceProvider.GetService<ILanvoTecServiceVersion>();
            var lanvoTecVersion = await lanvoTecVersionService.GetLanvoTecVersion();
            var serviceClientVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            _logger.LogInformation("Lanvotec version was read as {lanvoTecVersion}", lanvoTecVersion);
            
            if (lanvoTecVersion != null)
            {
                var serviceVersionService = _serviceProvider.GetService<IServiceVersionService>();
                await serviceVersionService.UpdateServiceVersion("LanvoTec", lanvoTecVersion, serviceClientVersion);
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Uses the same retry-on-null pattern as ReportServiceVersion, but stores the dependency
        /// version under "Dependencies" with an empty client version.
        /// </summary>
        private async Task<bool> ReportDependencyVersion()
        {
            var lanvoTecVersionService = _serviceProvider.GetService<ILanvoTecServiceVersion>();
            var dependencyVersion = await lanvoTecVersionService.GetDependencyVersion();
            _logger.LogInformation("Dependencies version was read as {dependencyVersion}", dependencyVersion);

            if (dependencyVersion != null)
            {
                var serviceVersionService = _serviceProvider.GetService<IServiceVersionService>();
                await serviceVersionService.UpdateServiceVersion("Dependencies", dependencyVersion, "");
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
