/*
 * Contract for per-service version records keyed by service name: delete, list all, fetch one, and
 * update with a version and assembly product version; delete and update return a success flag.
 */
using System.Collections.Generic;
using System.Reflection.Metadata;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.Entities;

namespace LanvoTec.Client.API.Services.Base
{
    public interface IServiceVersionService
    {
        Task<bool> DeleteServiceInformation(string serviceName);
        Task<IEnumerable<ServiceVersion>> GetAllServiceVersions();
        Task<ServiceVersion> GetServiceVersion(string serviceName);
        Task<bool> UpdateServiceVersion(string serviceName, string version, string assemblyProductVersion);
    }
}
