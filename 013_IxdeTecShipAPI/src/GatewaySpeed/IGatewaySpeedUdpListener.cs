namespace IxdeTec.Ship.API.GatewaySpeed
{
    using System.Threading.Tasks;

    /// <summary>
    /// Listens on a UDP socket and stays active until the token is cancelled.
    /// </summary>
    public interface IGatewaySpeedUdpListener
    {
        /// <summary>
        /// Starts listening for Gateway Speed messages.
        /// </summary>
        Task StartListeningAsync(System.Threading.CancellationToken cancellationToken);
    }
}
