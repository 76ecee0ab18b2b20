/*
 * Contract for reporting a service's version update or deletion for an installation id; both calls
 * return a string, and updates carry an updatedUtc timestamp.
 */
using System;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Services.Base
{
    public interface IServiceVersionShoreReportService
    {
        Task<string> DeleteVersionInfo(string installationId, string serviceName);
        Task<string> UpdateVersion(string installationId, string serviceName, string version, string assemblyProductVersion, DateTime updatedUtc);
    }
}
