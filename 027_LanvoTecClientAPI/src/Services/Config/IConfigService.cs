/*
 * Contract returning configuration text asynchronously, by service name or by schema name.
 */
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Services.Config
{
    public interface IConfigService
    {
        Task<string> GetNewConfigAsync(string serviceName);
        Task<string> GetConfigAsync(string schemaName);
    }
}
