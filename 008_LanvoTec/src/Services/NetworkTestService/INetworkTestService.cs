/*
 * Reachability checks, either against a target the implementation picks or against a given host
 * and port.
 */
using System.Threading.Tasks;

namespace LanvoTec.Services.NetworkTestService
{
    public interface INetworkTestService
    {
        Task<bool> CanConnectToHost();
        Task<bool> CanConnectToHost(string host, int port);
    }
}
