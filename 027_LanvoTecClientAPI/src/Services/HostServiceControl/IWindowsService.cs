using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Services.HostServiceControl
{
    public interface IWindowsService
    {
        Task<bool> Start(string serviceName, CancellationToken cancellationToken);
        
        /// <summary>
        /// Overloads with waitTime let the caller set how long to wait for the state change.
        /// </summary>
        Task<bool> Start(string serviceName, TimeSpan waitTime, CancellationToken cancellationToken);
        

        Task<bool> Stop(string serviceName, CancellationToken cancellationToken);
        

        Task<bool> Stop(string serviceName, TimeSpan waitTime, CancellationToken cancellationToken);

        /// <summary>
        /// A restart is a distinct call here rather than separate Stop and Start calls.
        /// </summary>
        Task<bool> Restart(string serviceName, CancellationToken cancellationToken);

        Task<bool> Restart(string serviceName, TimeSpan waitTime, CancellationToken cancellationToken);
    }
}
