namespace IxdeTec.Ship.API.ServiceManager
{
    using System.Threading.Tasks;

    /// <summary>
    /// Listens on a UDP socket for Service Manager messages until the token is cancelled.
    /// </summary>
    public interface IServiceManagerUdpListener
    {
        /// <summary>
        /// Starts listening for Service Manager messages.
        /// </summary>
        /// <param name="cancellationToken">The <see cref="System.Threading.CancellationToken"/>.</param>
        Task StartListeningAsync(System.Threading.CancellationToken cancellationToken);
    }
}
