/*
 * Contract that returns a service version string asynchronously.
 */
using System.Threading.Tasks;

namespace LanvoTec.Services.FetchVersionService
{
    public interface IFetchVersion
    {
        Task<string> GetServiceVersion();
    }
}
