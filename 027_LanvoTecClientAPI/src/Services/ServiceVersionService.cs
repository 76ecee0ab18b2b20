/*
 * Keeps the locally stored version of each service in step with the remote record. A version
 * update is checked against the stored installation, written locally, reported remotely and then
 * marked reported. Deletion removes the remote record before the local one, and the getters pass
 * repository results through.
 */
namespace LanvoTec.Client.API.Services;

using Microsoft.Extensions.Logging;
using Repositories;
using Base;
using System.Linq;
using System.Threading.Tasks;
using Infrastructure.Entities;

public class ServiceVersionService : IServiceVersionService
{
    private readonly ILogger<ServiceVersionService> _logger;
    private readonly InstallationRepository _installationRepository;
    private readonly IServiceVersionShoreReportService _serviceVersionShoreReportService;

    public ServiceVersionService(
        ILogger<ServiceVersionService> logger,
        InstallationRepository installationRepository,
        IServiceVersionShoreReportService serviceVersionShoreReportService)
    {
        _logger = logger;
        _installationRepository = installationRepository;
        _serviceVersionShoreReportService = serviceVersionShoreReportService;
    }

    public async Task<bool> UpdateServiceVersion(string serviceName, string version, string assemblyProductVersion)
    {
        // A blank or null name or version throws ArgumentNullException. assemblyProductVersion is
        // not checked.
        if (string.IsNullOrWhiteSpace(serviceName) || string.IsNullOrWhiteSpace(version))
        {
            throw new ArgumentNullException();
        }

        var installation = await _installationRepository.GetInstallation();
        // A missing stored installation throws NullReferenceException, so nothing is written or
        // reported.
        if (installation == null) 
        {
            throw new NullReferenceException();
        }

        // False here means nothing changed and nothing was sent.
        if (!IsServiceVersionChanged(installation, serviceName, version, assemblyProductVersion))
        {
            return false;
        }

        // The order is local store first, remote report second, reported flag last. If the remote
        // call throws, SetServiceVersionReported is skipped, and IsServiceVersionChanged treats a
        // service whose Reported flag is false as changed on the next call.
        await _installationRepository.UpdateServiceVersion(serviceName, version, assemblyProductVersion);
        _logger.LogInformation("Service information for {serviceName} with version {version} and assembly product version: {assemblyProductVersion} successfully updated on client", serviceName, version, assemblyProductVersion);

        await _serviceVersionShoreReportService.UpdateVersion(installation.Identity, serviceName, version, assemblyProductVersion, DateTime.UtcNow);
        _logger.LogInformation("Service information for {serviceName} with version {version} and assembly product version: {assemblyProductVersion} successfully updated on shore", serviceName, version, assemblyProductVersion);

        await _installationRepository.SetServiceVersionReported(serviceName, version);

        return true;
    }

    public async Task<bool> DeleteServiceInformation(string serviceName)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            throw new ArgumentNullException();
        }

        var installation = await _installationRepository.GetInstallation();
        if (installation == null)
        {
            throw new NullReferenceException();
        }

        // The remote record is deleted first, so if that call throws the local entry stays. True
        // is returned only after both deletions succeed.
        await _serviceVersionShoreReportService.DeleteVersionInfo(installation.Identity, serviceName);
        await _installationRepository.DeleteServiceInformation(serviceName);

        return true;
    }

    public async Task<ServiceVersion?> GetServiceVersion(string serviceName)
    {
        // Returns whatever the repository gives, which may be null for an unknown name.
        var service = await _installationRepository.GetService(serviceName);
        return service;
    }

    public async Task<IEnumerable<ServiceVersion>> GetAllServiceVersions()
    {
        var services = await _installationRepository.GetServices();
        return services;
    }

    private bool IsServiceVersionChanged(Installation installation, string serviceName, string version, string assemblyProductVersion)
    {
        if (string.IsNullOrWhiteSpace(serviceName) || string.IsNullOrWhiteSpace(version))
        {
            throw new ArgumentNullException();
        }

        if (installation == null)
        {
            throw new ArgumentNullException(nameof(installation));
        }

        // Names are compared with ==, which is ordinal and case-sensitive, so "Api" and "api"
        // count as different services.
        var service = installation.Services.FirstOrDefault(s => s.ServiceName == serviceName);

        if (service is null)
        {
            _logger.LogInformation("Service {serviceName} is new. Registering with version: {version} and assembly product version: {assemblyProductVersion}", serviceName, version, assemblyProductVersion);
            return true;
        }

        // Example: stored version 1.2 with the same assembly version and Reported true gives
        // false. The same entry with Reported false, or a stored version of 1.1, gives true.
        if (service.Version != version
            || service.AssemblyProductVersion != assemblyProductVersion
            || !service.Reported)
        {
            _logger.LogInformation("Service {serviceName} has new version: {version} and assembly product version: {assemblyProductVersion}", serviceName, version, assemblyProductVersion);
            return true;
        }

        _logger.LogDebug("Service {serviceName} has unchanged version: {version} and assembly product version: {assemblyProductVersion}", serviceName, version, assemblyProductVersion);
        return false;
    }
}
