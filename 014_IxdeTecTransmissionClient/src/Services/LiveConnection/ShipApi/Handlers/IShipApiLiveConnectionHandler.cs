using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Transmission.Client.Services.LiveConnection.ShipApi.Handlers;

/// <summary>
/// Each handler acts on the reply it was created from.
/// </summary>
public interface IShipApiLiveConnectionHandler
{
    /// <summary>
    ///     Handles a shipApi reply.
    /// </summary>
    /// <param name="cancellationToken">The token used to cancell the request.</param>
    Task HandleAsync(CancellationToken cancellationToken);
}
