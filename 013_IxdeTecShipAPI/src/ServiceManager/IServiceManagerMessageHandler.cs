namespace IxdeTec.Ship.API.ServiceManager;

using System.Threading.Tasks;

/// <summary>
/// Represents a Service Manager message handler
/// </summary>
public interface IServiceManagerMessageHandler
{
    /// <summary>
    /// Handles a Service Manager message.
    /// </summary>
    /// <param name="cancellationToken">The <see cref="System.Threading.CancellationToken"/>.</param>
    Task HandleAsync(System.Threading.CancellationToken cancellationToken);
}
